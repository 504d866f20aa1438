/*
 * Persistence for document categories and stored documents. Each kind is listed by workspace id,
 * added, updated, and deleted by its own id, through separate methods.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IStorageRepository
{
    Task<IEnumerable<DocumentCategory>> GetCategoriesByWorkspaceAsync(Guid workspaceId);
    Task AddCategoryAsync(DocumentCategory category);
    Task UpdateCategoryAsync(DocumentCategory category);
    Task DeleteCategoryAsync(Guid categoryId);

    Task<IEnumerable<StoredDocument>> GetDocumentsByWorkspaceAsync(Guid workspaceId);
    Task AddDocumentAsync(StoredDocument document);
    Task UpdateDocumentAsync(StoredDocument document);
    Task DeleteDocumentAsync(Guid documentId);
}
