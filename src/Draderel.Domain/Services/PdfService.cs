/*
 * Extracts a PDF's text with iText on a thread-pool task, page by page, and reads its page count
 * the same way. Failures are logged and turned into return values instead of exceptions: a
 * bracketed error message for text, zero for the count.
 */
using System;
using System.Threading.Tasks;
using Draderel.Domain.Interfaces;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace Draderel.Domain.Services;

public class PdfService : IPdfService
{
    private readonly ILoggerService _logger;

    public PdfService(ILoggerService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The returned string is one of three things: the page text, a bracketed warning when pages
    /// exist but none yields text, or a bracketed error message. Callers tell them apart only by
    /// content.
    /// </summary>
    public Task<string> ExtractTextAsync(string filePath)
    {
        return Task.Run(() => 
        {
            try
            {
                using (var reader = new PdfReader(filePath))
                using (var pdfDoc = new PdfDocument(reader))
                {
                    var sb = new System.Text.StringBuilder();
                    var numberOfPages = pdfDoc.GetNumberOfPages();

                    // iText numbers pages from 1, so the loop runs up to numberOfPages inclusive.
                    // A fresh strategy per page keeps one page's collected text from carrying into
                    // the next.
                    for (var i = 1; i <= numberOfPages; i++)
                    {
                        var page = pdfDoc.GetPage(i);
                        var strategy = new LocationTextExtractionStrategy();
                        var text = PdfTextExtractor.GetTextFromPage(page, strategy);
                        
                        // Whitespace-only pages are skipped, so a blank page adds no empty line.
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            sb.AppendLine(text);
                        }
                    }
                    
                    var result = sb.ToString().Trim();

                    // A document with zero pages returns an empty string, not the warning.
                    if (string.IsNullOrEmpty(result) && numberOfPages > 0)
                    {
                        return "[WARNING: The document appears to be scanned or contains no selectable text layer. I cannot read the content directly.]";
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error parsing PDF with iText7: {filePath}", ex);
                return $"[Error: {ex.Message}]";
            }
        });
    }

    public Task<int> GetPageCountAsync(string filePath)
    {
        return Task.Run(() =>
        {
            try
            {
                using (var reader = new PdfReader(filePath))
                using (var pdfDoc = new PdfDocument(reader))
                {
                    return pdfDoc.GetNumberOfPages();
                }
            }
            catch (Exception ex)
            {
                // An unreadable file also gives zero, the same value as a document with no pages.
                _logger.LogError($"Error getting page count: {filePath}", ex);
                return 0;
            }
        });
    }
}
