namespace Draderel.Domain.Models;

/// <summary>
/// A file copied into the app's storage folder; FilePath is where the copy lives.
/// </summary>
public class StoredDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Guid? CategoryId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool IsSticky { get; set; }
}
