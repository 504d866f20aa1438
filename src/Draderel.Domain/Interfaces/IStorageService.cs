/*
 * Imports a file into a workspace and an optional category, and deletes, opens or reveals stored
 * documents.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IStorageService
{
    Task<StoredDocument> ImportFileAsync(Guid workspaceId, string sourcePath, Guid? categoryId);
    Task DeleteFileAsync(StoredDocument document);
    Task OpenFileAsync(StoredDocument document);
    Task ShowInFileExplorerAsync(StoredDocument document);
}
