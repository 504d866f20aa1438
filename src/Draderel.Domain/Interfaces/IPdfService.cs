/*
 * Reads a PDF at a file path for its text or its page count.
 */
namespace Draderel.Domain.Interfaces;

public interface IPdfService
{
    Task<string> ExtractTextAsync(string filePath);
    Task<int> GetPageCountAsync(string filePath);
}
