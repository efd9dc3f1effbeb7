namespace PrileLia.Core.Objects;

/// <summary>The user-access bits of an encrypted PDF's /P entry.</summary>
[Flags]
public enum PdfPermissions : int
{
    Print = 4,
    Modify = 8,
    Copy = 16,
    Annotations = 32,
    FillForms = 256,
    Accessibility = 512,
    Assemble = 1024,
    PrintHighQuality = 2048,
    All = 0xF3C,
}
