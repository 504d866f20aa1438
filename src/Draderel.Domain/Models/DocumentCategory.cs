/*
 * A named category inside a workspace, optionally nested under a parent category.
 */
namespace Draderel.Domain.Models;

public class DocumentCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public Guid? ParentId { get; set; }
}
