// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls, handing the work on to PDFsharp. Positions are iText's: points, origin bottom-left.
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Properties;
using PdfSharp.Drawing;

namespace iText.Layout
{
    public class Canvas
    {
        private readonly PdfCanvas _pdfCanvas;
        private PdfFont _font = PdfFontFactory.CreateFont("Helvetica");
        private float _fontSize = 12;

        /// <summary>Draws on the PdfCanvas; like iText, text is not clipped to the area.</summary>
        public Canvas(PdfCanvas pdfCanvas, Rectangle rootArea) => _pdfCanvas = pdfCanvas;

        public Canvas SetFont(PdfFont font)
        {
            _font = font;
            return this;
        }

        public Canvas SetFontSize(float fontSize)
        {
            _fontSize = fontSize;
            return this;
        }

        /// <summary>Draws one line of text with its baseline at (x, y).</summary>
        public Canvas ShowTextAligned(string text, float x, float y, TextAlignment textAlign)
        {
            var format = textAlign switch
            {
                TextAlignment.CENTER => XStringFormats.BaseLineCenter,
                TextAlignment.RIGHT => XStringFormats.BaseLineRight,
                _ => XStringFormats.BaseLineLeft,
            };
            _pdfCanvas.Graphics.DrawString(text, Font(_font, _fontSize), XBrushes.Black,
                x, _pdfCanvas.PageHeight - y, format);
            return this;
        }

        /// <summary>
        /// Draws a paragraph placed with SetFixedPosition, wrapped at word breaks to its width. As in
        /// iText the position is the paragraph's bottom-left corner, so more lines grow upwards;
        /// lines are 1.35 font sizes apart and a 4-point bottom margin is kept, iText's defaults.
        /// </summary>
        public Canvas Add(Paragraph paragraph)
        {
            var size = paragraph.FontSize ?? _fontSize;
            var font = Font(paragraph.Font ?? _font, size);
            var width = Math.Min(paragraph.Width, paragraph.MaxWidth ?? float.MaxValue);
            var lines = Wrap(paragraph.Text, font, width);
            var leading = 1.35 * size;
            // Bottom margin, then the baseline about a fifth of the font size above the line's foot.
            var baseline = paragraph.Bottom + 4 + (leading - size) / 2 + 0.2 * size + (lines.Count - 1) * leading;
            foreach (var line in lines)
            {
                _pdfCanvas.Graphics.DrawString(line, font, XBrushes.Black,
                    paragraph.Left, _pdfCanvas.PageHeight - baseline, XStringFormats.BaseLineLeft);
                baseline -= leading;
            }
            return this;
        }

        public void Close() => _pdfCanvas.Release();

        private static XFont Font(PdfFont font, float size) => new(font.Name, size);

        private List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (var part in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in part.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && _pdfCanvas.Graphics.MeasureString(candidate, font).Width > width)
                    {
                        lines.Add(line);
                        candidate = word;
                    }
                    line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}

namespace iText.Layout.Element
{
    public class Paragraph(string text)
    {
        internal string Text { get; } = text;
        internal PdfFont? Font { get; private set; }
        internal float? FontSize { get; private set; }
        internal float? MaxWidth { get; private set; }
        internal float Left { get; private set; }
        internal float Bottom { get; private set; }
        internal float Width { get; private set; } = float.MaxValue;

        public Paragraph SetFont(PdfFont font)
        {
            Font = font;
            return this;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            FontSize = fontSize;
            return this;
        }

        public Paragraph SetMaxWidth(float maxWidth)
        {
            MaxWidth = maxWidth;
            return this;
        }

        /// <summary>Places the paragraph with its bottom-left corner at (left, bottom).</summary>
        public Paragraph SetFixedPosition(float left, float bottom, float width)
        {
            (Left, Bottom, Width) = (left, bottom, width);
            return this;
        }
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
        JUSTIFIED,
    }
}
