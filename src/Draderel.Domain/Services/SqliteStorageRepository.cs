/*
 * Stores document categories and document records per workspace in a SQLite file under the user's
 * local application data folder. The constructor creates the folder and both tables if they are
 * missing. After that, each method opens its own connection, runs one parameterized command and
 * disposes of the connection. Ids are stored as GUID text, dates as round-trip "o" strings and the
 * sticky flag as 0 or 1, and the read methods parse them back. Errors are logged, never thrown:
 * reads return the rows gathered before the failure, and writes return normally.
 */
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Microsoft.Data.Sqlite;

namespace Draderel.Domain.Services;

/// <summary>
/// Categories and stored documents, kept in the same database file as the workspaces. Like
/// SqliteWorkspaceRepository, each call opens its own connection, and failures are logged and
/// swallowed.
/// </summary>
public class SqliteStorageRepository : IStorageRepository
{
    private readonly string _connectionString;
    private readonly ILoggerService _logger;

    public SqliteStorageRepository(ILoggerService logger)
    {
        _logger = logger;
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dbPath = Path.Combine(folder, "Draderel", "draderel.db");
        // CreateDirectory does nothing when the folder already exists, so every construction can
        // call it. The ! is there because GetDirectoryName of this combined path has a parent.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _connectionString = $"Data Source={dbPath}";
        // This runs synchronously in the constructor, so the tables exist before any async call.
        // If it fails, only the log records it, and each later call fails inside its own try
        // block.
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            // IF NOT EXISTS leaves an existing table as it is, so a column added here will not
            // appear in a database file created earlier. ParentId and CategoryId carry no foreign
            // keys.
            command.CommandText = @"
            CREATE TABLE IF NOT EXISTS Draderel_Categories (
                Id TEXT PRIMARY KEY,
                WorkspaceId TEXT NOT NULL,
                Name TEXT NOT NULL,
                ParentId TEXT
            );

            CREATE TABLE IF NOT EXISTS Draderel_Documents (
                Id TEXT PRIMARY KEY,
                WorkspaceId TEXT NOT NULL,
                CategoryId TEXT,
                FileName TEXT NOT NULL,
                FilePath TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                IsSticky INTEGER NOT NULL DEFAULT 0
            );";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogError("Storage database initialization failed.", ex);
        }
    }

    public async Task<IEnumerable<DocumentCategory>> GetCategoriesByWorkspaceAsync(Guid workspaceId)
    {
        var list = new List<DocumentCategory>();
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // The list is flat and sorted by name only; any nesting lives solely in ParentId.
            command.CommandText = "SELECT Id, WorkspaceId, Name, ParentId FROM Draderel_Categories WHERE WorkspaceId = $wid ORDER BY Name";
            command.Parameters.AddWithValue("$wid", workspaceId.ToString());
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Guid.Parse throws on malformed id text, and the catch then returns only the
                // categories read before that row.
                list.Add(new DocumentCategory
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    WorkspaceId = Guid.Parse(reader.GetString(1)),
                    Name = reader.GetString(2),
                    ParentId = reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3))
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to get categories for workspace: " + workspaceId, ex);
        }
        return list;
    }

    /// <summary>
    /// A null ParentId is bound as DBNull by ExecuteAsync and stored as SQL NULL.
    /// </summary>
    public Task AddCategoryAsync(DocumentCategory category) => ExecuteAsync(
        "INSERT INTO Draderel_Categories (Id, WorkspaceId, Name, ParentId) VALUES ($id, $wid, $name, $parent)",
        "Failed to add category: " + category.Name,
        ("$id", category.Id.ToString()), ("$wid", category.WorkspaceId.ToString()), ("$name", category.Name),
        ("$parent", category.ParentId?.ToString()));

    /// <summary>
    /// WorkspaceId is not in the SET list, so a category cannot change workspace here. An Id that
    /// matches no row is not reported.
    /// </summary>
    public Task UpdateCategoryAsync(DocumentCategory category) => ExecuteAsync(
        "UPDATE Draderel_Categories SET Name = $name, ParentId = $parent WHERE Id = $id",
        "Failed to update category: " + category.Id,
        ("$id", category.Id.ToString()), ("$name", category.Name), ("$parent", category.ParentId?.ToString()));

    /// <summary>
    /// The category's documents become uncategorized, and its subcategories move up to its parent.
    /// </summary>
    public Task DeleteCategoryAsync(Guid categoryId) => ExecuteAsync(@"
        UPDATE Draderel_Documents SET CategoryId = NULL WHERE CategoryId = $id;
        UPDATE Draderel_Categories SET ParentId = (SELECT ParentId FROM Draderel_Categories WHERE Id = $id) WHERE ParentId = $id;
        DELETE FROM Draderel_Categories WHERE Id = $id;",
        "Failed to delete category: " + categoryId,
        ("$id", categoryId.ToString()));

    public async Task<IEnumerable<StoredDocument>> GetDocumentsByWorkspaceAsync(Guid workspaceId)
    {
        var list = new List<StoredDocument>();
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // There is no ORDER BY, so documents come back in whatever order SQLite returns them.
            command.CommandText = "SELECT Id, WorkspaceId, CategoryId, FileName, FilePath, CreatedAt, IsSticky FROM Draderel_Documents WHERE WorkspaceId = $wid";
            command.Parameters.AddWithValue("$wid", workspaceId.ToString());
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // RoundtripKind reads back the "o" text written by AddDocumentAsync with its Kind,
                // so a UTC value returns as Utc. Any stored IsSticky other than 1 reads as false.
                list.Add(new StoredDocument
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    WorkspaceId = Guid.Parse(reader.GetString(1)),
                    CategoryId = reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                    FileName = reader.GetString(3),
                    FilePath = reader.GetString(4),
                    CreatedAt = DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    IsSticky = reader.GetInt32(6) == 1
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to get documents for workspace: " + workspaceId, ex);
        }
        return list;
    }

    /// <summary>
    /// CreatedAt is written once, in "o" format; UpdateDocumentAsync never changes it or
    /// WorkspaceId.
    /// </summary>
    public Task AddDocumentAsync(StoredDocument document) => ExecuteAsync(@"
        INSERT INTO Draderel_Documents (Id, WorkspaceId, CategoryId, FileName, FilePath, CreatedAt, IsSticky)
        VALUES ($id, $wid, $cat, $name, $path, $created, $sticky)",
        "Failed to add document: " + document.FileName,
        ("$id", document.Id.ToString()), ("$wid", document.WorkspaceId.ToString()), ("$cat", document.CategoryId?.ToString()),
        ("$name", document.FileName), ("$path", document.FilePath), ("$created", document.CreatedAt.ToString("o")),
        ("$sticky", document.IsSticky ? 1 : 0));

    public Task UpdateDocumentAsync(StoredDocument document) => ExecuteAsync(
        "UPDATE Draderel_Documents SET CategoryId = $cat, FileName = $name, FilePath = $path, IsSticky = $sticky WHERE Id = $id",
        "Failed to update document: " + document.Id,
        ("$id", document.Id.ToString()), ("$cat", document.CategoryId?.ToString()), ("$name", document.FileName),
        ("$path", document.FilePath), ("$sticky", document.IsSticky ? 1 : 0));

    public Task DeleteDocumentAsync(Guid documentId) => ExecuteAsync(
        "DELETE FROM Draderel_Documents WHERE Id = $id",
        "Failed to delete document: " + documentId,
        ("$id", documentId.ToString()));

    /// <summary>
    /// Shared body of every write. Each tuple becomes a named parameter, and null values are
    /// swapped for DBNull.Value, because Microsoft.Data.Sqlite rejects a parameter whose Value is
    /// null.
    /// </summary>
    private async Task ExecuteAsync(string sql, string errorMessage, params (string Name, object? Value)[] parameters)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            // The affected-row count is dropped, so an update or delete of an unknown id looks the
            // same as a successful one.
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(errorMessage, ex);
        }
    }
}
