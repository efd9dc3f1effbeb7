using static PrileLia.Core.Pdfium.Native;

namespace PrileLia.Core.Pdfium;

/// <summary>
/// Process-wide PDFium lifetime. PDFium is not thread-safe, so every caller
/// funnels through <see cref="Sync"/> — this is the single choke point that
/// makes concurrent use of the wrapper safe.
/// </summary>
public static class PdfEngine
{
    /// <summary>
    /// This is read and written only under Sync, so two threads cannot both initialize.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Boots PDFium once per process; later calls return immediately.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (Sync)
        {
            if (_initialized) return;
            FPDF_InitLibrary();
            _initialized = true;
        }
    }

    internal static readonly object Sync = new();

    /// <summary>
    /// Initialization takes the lock on its own first. Because lock is reentrant, nested Run calls
    /// on one thread do not deadlock.
    /// </summary>
    internal static T Run<T>(Func<T> f) { EnsureInitialized(); lock (Sync) return f(); }
    internal static void Run(Action a) { EnsureInitialized(); lock (Sync) a(); }
}

public class PdfException : Exception
{
    public PdfException(string message) : base(message) { }
}

public sealed class PdfPasswordException : PdfException
{
    public PdfPasswordException() : base("The document is protected with a password.") { }
}
