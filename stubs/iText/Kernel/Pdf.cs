// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls, handing the work on to PDFsharp. Pages are numbered from 1, as in iText.
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpPage = PdfSharp.Pdf.PdfPage;

namespace iText.Kernel.Pdf;

public class PdfReader(Stream stream) : IDisposable
{
    internal Stream Stream { get; } = stream;

    public void Dispose() { }
}

/// <summary>Writes to the stream when the document closes; the stream is left open.</summary>
public class PdfWriter(Stream stream) : IDisposable
{
    internal Stream Stream { get; } = stream;

    public void Dispose() { }
}

public class PdfDocument : IDisposable
{
    internal SharpDocument Document { get; }
    internal List<Canvas.PdfCanvas> Canvases { get; } = [];
    private readonly PdfWriter? _writer;
    private bool _closed;

    /// <summary>Opens an existing PDF to change it; the result goes to the writer on Close.</summary>
    public PdfDocument(PdfReader reader, PdfWriter writer)
    {
        Document = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream, PdfDocumentOpenMode.Modify);
        _writer = writer;
    }

    /// <summary>A new empty document, written to the writer on Close.</summary>
    public PdfDocument(PdfWriter writer)
    {
        Document = new SharpDocument();
        _writer = writer;
    }

    /// <summary>An existing PDF opened to read, e.g. as a source for PdfMerger.</summary>
    public PdfDocument(PdfReader reader)
        => Document = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream, PdfDocumentOpenMode.Import);

    public int GetNumberOfPages() => Document.PageCount;

    public PdfPage GetPage(int pageNumber) => new(this, Document.Pages[pageNumber - 1]);

    /// <summary>Finishes open drawings and writes the document once; later calls do nothing.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        foreach (var canvas in Canvases) canvas.Release();
        if (_writer != null) Document.Save(_writer.Stream, false);
    }

    public void Dispose() => Close();
}

public class PdfPage
{
    internal PdfPage(PdfDocument document, SharpPage page) => (Document, Page) = (document, page);

    internal PdfDocument Document { get; }
    internal SharpPage Page { get; }

    public Geom.Rectangle GetPageSize()
        => new(0, 0, (float)Page.Width.Point, (float)Page.Height.Point);
}
