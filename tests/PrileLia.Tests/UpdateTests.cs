/*
 * Checks that UpdateChecker.CheckAsync reports Unavailable both when nothing listens at the feed
 * address and when the manifest lacks a signature from the release key. For the second case a
 * loopback TCP listener answers one HTTP request with the manifest text.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PrileLia.Core.Update;
using Xunit;

namespace PrileLia.Tests;

public class UpdateTests
{
    private static readonly Version Current = new(1, 0, 0);

    [Fact]
    public async Task UnreachableFeedIsUnavailable()
    {
        // A port that was just free and is closed again: nothing answers there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var r = await UpdateChecker.CheckAsync($"http://127.0.0.1:{port}/manifest", Current);

        Assert.Equal(UpdateCheckStatus.Unavailable, r.Status);
    }

    [Theory]
    [InlineData(true)]   // signed, but not with the release key
    [InlineData(false)]  // no signature line at all
    public async Task ManifestNotValidlySignedIsUnavailable(bool signed)
    {
        // The version here would be newer than Current.
        var manifest = "{\"version\":\"9.0.0\",\"minVersion\":\"1.0.0\",\"url\":\"http://127.0.0.1/x\"}";
        if (signed)
        {
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A freshly generated P-256 key signs the UTF-8 manifest text, and the base64
            // signature is appended after a newline.
            manifest += "\n" + Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256));
        }
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        // The server reads the request once (up to 4096 bytes), then writes a 200 status with
        // Content-Length and Connection: close, followed by the body.
        var serve = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            var body = Encoding.UTF8.GetBytes(manifest);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });

        var r = await UpdateChecker.CheckAsync($"http://127.0.0.1:{port}/manifest", Current);
        // Waiting on the server task, bounded at 10 seconds, surfaces any exception it threw.
        await serve.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(UpdateCheckStatus.Unavailable, r.Status);
    }
}
