// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls, handing the work on to PDFsharp. Takes iText's coordinates (points, origin bottom-left)
// and draws with XGraphics (origin top-left) on top of the page's content.
using iText.Kernel.Geom;
using PdfSharp.Drawing;

namespace iText.Kernel.Pdf.Canvas;

public class PdfCanvas
{
    private readonly PdfPage _page;
    private XGraphics? _graphics;
    private XGraphicsPath _path = new();
    private XPoint _current;
    private float _lineWidth = 1;

    public PdfCanvas(PdfPage page)
    {
        _page = page;
        page.Document.Canvases.Add(this);
    }

    internal XGraphics Graphics
        => _graphics ??= XGraphics.FromPdfPage(_page.Page, XGraphicsPdfPageOptions.Append);

    internal double PageHeight => _page.Page.Height.Point;

    /// <summary>Ends the drawing on the page; a later call starts a new one.</summary>
    internal void Release()
    {
        _graphics?.Dispose();
        _graphics = null;
    }

    public PdfCanvas SetLineWidth(float lineWidth)
    {
        _lineWidth = lineWidth;
        return this;
    }

    public PdfCanvas Rectangle(Rectangle rectangle)
    {
        _path.AddRectangle(rectangle.X, PageHeight - rectangle.Y - rectangle.GetHeight(),
            rectangle.GetWidth(), rectangle.GetHeight());
        return this;
    }

    public PdfCanvas MoveTo(double x, double y)
    {
        _path.StartFigure();
        _current = new XPoint(x, PageHeight - y);
        return this;
    }

    public PdfCanvas LineTo(double x, double y)
    {
        var next = new XPoint(x, PageHeight - y);
        _path.AddLine(_current, next);
        _current = next;
        return this;
    }

    /// <summary>Strokes the path built since the last Stroke in black.</summary>
    public PdfCanvas Stroke()
    {
        Graphics.DrawPath(new XPen(XColors.Black, _lineWidth), _path);
        _path = new XGraphicsPath();
        return this;
    }
}
