// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls, handing the work on to PDFsharp. Every font name is drawn with one sans-serif TrueType
// font from the system (Debian: fonts-liberation or fonts-dejavu-core); without one, PDFsharp's
// built-in fail-safe font is used.
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace iText.Kernel.Font;

public class PdfFont
{
    internal PdfFont(string name) => Name = name;

    internal string Name { get; }
}

public static class PdfFontFactory
{
    static PdfFontFactory()
    {
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new SystemFontResolver();
        GlobalFontSettings.FallbackFontResolver ??= new FailsafeFontResolver();
    }

    public static PdfFont CreateFont(string fontProgram) => new(fontProgram);

    private class SystemFontResolver : IFontResolver
    {
        private static readonly string? FontFile = new[]
        {
            "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
            "/usr/share/fonts/truetype/liberation2/LiberationSans-Regular.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        }.FirstOrDefault(File.Exists);

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
            => FontFile == null ? null : new FontResolverInfo(FontFile);

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
