using System.Runtime.InteropServices;

namespace PrileLia.Core.Pdfium;

/// <summary>
/// The FPDF_FORMFILLINFO interface, which is not optional: without it
/// FPDFPage_HasFormFieldAtPoint is a NULL deref and FORM_OnMouseMove/Up a
/// NULL call — a native crash, not a managed exception, and it takes the
/// whole app down. Version 1 supplies the few callbacks PDFium requires;
/// everything that would need UI (alerts, timers, browser hand-off) is a
/// no-op that behaves as "nothing happened".
/// </summary>
internal static class FormCallbacks
{
    /// <summary>
    /// These bytes are well above the version plus 15 pointers written below, and the unwritten
    /// tail stays zero.
    /// </summary>
    public const int Size = 512;

    /// <summary>
    /// Allocate, zero and stamp an FPDF_FORMFILLINFO — kept out of
    /// <see cref="PdfEngine"/> so the unsafe machinery lands here.
    /// </summary>
    public static unsafe nint Allocate()
    {
        // This is unmanaged memory. Whoever takes the returned pointer has to release it with
        // Marshal.FreeHGlobal.
        var form = Marshal.AllocHGlobal(Size);
        // AllocHGlobal does not clear memory. Zeroing makes every member not written below read as
        // NULL.
        new Span<byte>((void*)form, Size).Clear();
        Marshal.WriteInt32(form, 0, 1); // version

        // FPDF_FORMFILLINFO member order: version, Release, FFI_Invalidate,
        // FFI_OutputSelectedRect, FFI_SetCursor, FFI_SetTimer, FFI_KillTimer,
        // FFI_GetLocalTime, FFI_OnChange, FFI_GetPage, FFI_GetCurrentPage,
        // FFI_GetRotation, FFI_ExecuteNamedAction, FFI_SetTextFieldFocus,
        // FFI_DoURIAction, FFI_DoGoToAction — written in turn after the version.
        var slots = new Delegate[]
        {
            s_release, s_invalidate, s_outputRect, s_setCursor, s_setTimer, s_killTimer,
            s_localTime, s_onChange, s_getPage, s_currentPage, s_rotation, s_namedAction,
            s_focus, s_uri, s_goTo,
        };
        // Pointers start one pointer-width in. On 64-bit the 4-byte version is padded to 8; on
        // 32-bit it fills exactly 4.
        int off = IntPtr.Size;
        // The array order must match the member order above exactly. A swap or gap shifts every
        // later callback into the wrong slot.
        foreach (var d in slots)
        {
            Marshal.WriteIntPtr(form, off, Marshal.GetFunctionPointerForDelegate(d));
            off += IntPtr.Size;
        }
        return form;
    }

    /// <summary>
    /// Static readonly fields keep these delegates alive for the whole process.
    /// GetFunctionPointerForDelegate does not root them, and a collected delegate would leave
    /// PDFium calling freed code.
    /// </summary>
    private static readonly Release s_release = _ => { };
    private static readonly Invalidate s_invalidate = (_, _, _, _, _, _) => { };
    private static readonly Invalidate s_outputRect = (_, _, _, _, _, _) => { };
    private static readonly SetCursor s_setCursor = (_, _) => { };
    /// <summary>
    /// This reports timer id 0 and starts nothing, so no timer callback ever fires.
    /// </summary>
    private static readonly SetTimer s_setTimer = (_, _, _) => 0;
    private static readonly KillTimer s_killTimer = (_, _) => { };
    /// <summary>
    /// DayOfWeek casts straight through because Sunday is 0 in both .NET and SYSTEMTIME.
    /// </summary>
    private static readonly GetLocalTime s_localTime = _ =>
    {
        var n = DateTime.Now;
        return new SystemTime
        {
            Year = (ushort)n.Year, Month = (ushort)n.Month, DayOfWeek = (ushort)n.DayOfWeek,
            Day = (ushort)n.Day, Hour = (ushort)n.Hour, Minute = (ushort)n.Minute,
            Second = (ushort)n.Second, Milliseconds = (ushort)n.Millisecond,
        };
    };
    private static readonly OnChange s_onChange = _ => { };
    /// <summary>
    /// No page handles are handed back to PDFium; both page lookups answer NULL.
    /// </summary>
    private static readonly GetPage s_getPage = (_, _, _) => IntPtr.Zero;
    private static readonly GetCurrentPage s_currentPage = (_, _) => IntPtr.Zero;
    private static readonly GetRotation s_rotation = (_, _) => 0;
    private static readonly NamedAction s_namedAction = (_, _) => { };
    private static readonly TextFieldFocus s_focus = (_, _, _, _) => { };
    private static readonly UriAction s_uri = (_, _) => { };
    private static readonly GoToAction s_goTo = (_, _, _, _, _) => { };

    /// <summary>
    /// Each signature and the Cdecl convention must match the native callback exactly, or arguments
    /// and the stack are misread.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Release(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Invalidate(IntPtr self, IntPtr page, double l, double t, double r, double b);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetCursor(IntPtr self, int type);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetTimer(IntPtr self, int elapse, IntPtr func);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void KillTimer(IntPtr self, int id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate SystemTime GetLocalTime(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void OnChange(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetPage(IntPtr self, IntPtr doc, int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetCurrentPage(IntPtr self, IntPtr doc);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetRotation(IntPtr self, IntPtr page);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NamedAction(IntPtr self, IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TextFieldFocus(IntPtr self, IntPtr value, uint len, int focus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void UriAction(IntPtr self, IntPtr uri);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void GoToAction(IntPtr self, int page, int zoom, IntPtr pos, int size);

    /// <summary>
    /// Eight ushorts in this order mirror the Win32 SYSTEMTIME layout, which is returned by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }
}
