// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls, handing the work on to PDFsharp's page import.
using iText.Kernel.Pdf;

namespace iText.Kernel.Utils;

public class PdfMerger(PdfDocument destination)
{
    /// <summary>Appends pages fromPage..toPage (1-based, inclusive) of source to the destination.</summary>
    public PdfMerger Merge(PdfDocument from, int fromPage, int toPage)
    {
        for (var i = fromPage; i <= toPage; i++)
            destination.Document.AddPage(from.Document.Pages[i - 1]);
        return this;
    }
}
