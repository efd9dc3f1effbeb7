using System.Security.Cryptography;

namespace PrileLia.Core.Update;

/// <summary>
/// Public key (base64 standard, SubjectPublicKeyInfo DER) for validating signed release manifests.
/// The matching private key must never ship with this project.
/// </summary>
internal static class UpdateKey
{
    /// <summary>
    /// Replacing this value makes manifests signed with the previous private key fail validation.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4ycsVI6dszWUprR7ZnXFGZEVPWrNTFyth95O6E2BiU54EPU5S8zb2uvptct+uKS6ASG2TaaVWeMUwX9UccRrug==";
}
