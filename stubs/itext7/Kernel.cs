// Stand-in for the iText 7 kernel (iText.Kernel.Pdf and its text parser): just the members
// Draderel's PdfService calls, handing the reading on to PdfPig.
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace iText.Kernel.Pdf
{
    public sealed class PdfReader : IDisposable
    {
        internal UglyToad.PdfPig.PdfDocument Document { get; }

        public PdfReader(string filename)
        {
            Document = UglyToad.PdfPig.PdfDocument.Open(filename);
        }

        public void Dispose() => Document.Dispose();
    }

    public sealed class PdfDocument : IDisposable
    {
        private readonly PdfReader _reader;

        public PdfDocument(PdfReader reader)
        {
            _reader = reader;
        }

        public int GetNumberOfPages() => _reader.Document.NumberOfPages;

        /// <summary>Pages are numbered from 1.</summary>
        public PdfPage GetPage(int pageNum) => new(_reader.Document.GetPage(pageNum));

        public void Dispose()
        {
        }
    }

    public sealed class PdfPage
    {
        internal UglyToad.PdfPig.Content.Page Page { get; }

        internal PdfPage(UglyToad.PdfPig.Content.Page page)
        {
            Page = page;
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfPage page, LocationTextExtractionStrategy strategy) => strategy.GetText(page);
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    /// <summary>
    /// Gives the page's text in reading order, one line per run of words on the same baseline.
    /// </summary>
    public class LocationTextExtractionStrategy
    {
        public string GetText(PdfPage page)
        {
            var lines = page.Page.GetWords()
                .GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));
            return string.Join("\n", lines);
        }
    }
}
