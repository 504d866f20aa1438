/*
 * Stores research workspaces, their papers, AI provider configurations and key/value app settings
 * in a local SQLite file, and maps rows to and from the domain models. The constructor fixes the
 * database path and runs table creation plus column migration once, so later calls can assume the
 * four tables exist. Each public method opens its own short-lived connection from the shared
 * connection string, runs one or a few parameterized commands, and disposes the connection. No
 * method rethrows: failures go to the injected logger, and the caller receives an empty list,
 * null, a default value or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Draderel.Domain.Models;
using Draderel.Domain.Services;
using Draderel.Domain.Interfaces;
using Microsoft.Data.Sqlite;

namespace Draderel.Domain.Services
{
    public class SqliteWorkspaceRepository : IWorkspaceRepository
    {
        /// <summary>
        /// Built once in the constructor from the per-user local application data folder; every
        /// method opens a fresh connection with it, so no connection is shared between calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Receives every error caught in this class, since none of the methods lets an exception
        /// reach its caller.
        /// </summary>
        private readonly ILoggerService _logger;

        /// <summary>
        /// Resolves the database file as Draderel/draderel.db under the local application data
        /// folder and creates the folder if absent. It then prepares the schema synchronously
        /// before any method can run. Because InitializeDatabase logs instead of throwing,
        /// construction succeeds even when the database cannot be opened, and later calls then fail
        /// and log one by one.
        /// </summary>
        public SqliteWorkspaceRepository(ILoggerService logger)
        {
            _logger = logger;
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dbPath = Path.Combine(folder, "Draderel", "draderel.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            _connectionString = $"Data Source={dbPath}";
            InitializeDatabase();
        }

        /// <summary>
        /// Creates all four tables when missing, then brings older workspace tables up to the
        /// current column set. CREATE TABLE IF NOT EXISTS leaves an existing table untouched, which
        /// is why the ALTER step is needed for workspace columns that an older table lacks.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                var command = connection.CreateCommand();
                // The column order here is relied on by the readers, which use SELECT * and read
                // by position. Inserting a column in the middle of a table would shift every later
                // index in GetAllWorkspacesAsync, GetPapersForWorkspaceAsync or
                // GetAiConfigurationsAsync.
                command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Draderel_Workspaces (
                    Id TEXT PRIMARY KEY,
                    Name TEXT NOT NULL,
                    Description TEXT,
                    CreatedAt TEXT,
                    LastAccessedAt TEXT,
                    SearchQuery TEXT,
                    SynthesisReport TEXT,
                    SynthesisSelectedPaperIds TEXT,
                    ClaimHistoryJson TEXT,
                    LastVerificationResultsJson TEXT
                );
                
                CREATE TABLE IF NOT EXISTS Draderel_Papers (
                    Id TEXT PRIMARY KEY,
                    WorkspaceId TEXT,
                    Title TEXT,
                    Authors TEXT,
                    Venue TEXT,
                    Year INTEGER,
                    Abstract TEXT,
                    Url TEXT,
                    LocalPdfPath TEXT,
                    Summary TEXT,
                    Methodology TEXT,
                    Findings TEXT,
                    IsAnalyzed INTEGER,
                    IsFavorite INTEGER,
                    UserNotes TEXT,
                    FOREIGN KEY(WorkspaceId) REFERENCES Draderel_Workspaces(Id) ON DELETE CASCADE
                );
                
                CREATE TABLE IF NOT EXISTS Draderel_AiConfigs (
                    Id TEXT PRIMARY KEY,
                    Name TEXT NOT NULL,
                    ProviderType INTEGER,
                    ApiKey TEXT,
                    BaseUrl TEXT,
                    DefaultModel TEXT,
                    IsActive INTEGER
                );

                CREATE TABLE IF NOT EXISTS Draderel_AppSettings (
                    Key TEXT PRIMARY KEY,
                    Value TEXT
                );
            ";
                // All four CREATE statements run from this one command text, executed one after
                // another.
                command.ExecuteNonQuery();

                // Dynamic Migration: Add missing columns to existing Draderel_Workspaces table
                string[] newWorkspaceColumns = { "SynthesisReport", "SynthesisSelectedPaperIds", "ClaimHistoryJson", "LastVerificationResultsJson" };
                // On a fresh database every ALTER fails, because the CREATE above already declared
                // these columns. On an older table that had only the first six columns, each
                // missing column is appended in array order, so it lands at ordinals 6 to 9, the
                // same positions the CREATE gives them.
                foreach (var col in newWorkspaceColumns)
                {
                    try
                    {
                        // Each column gets its own command and try block, so one column that is
                        // already present does not stop the others. SQLite reports a duplicate
                        // column with the generic SQLITE_ERROR code, which the first catch absorbs
                        // without logging.
                        using var alterCmd = connection.CreateCommand();
                        alterCmd.CommandText = $"ALTER TABLE Draderel_Workspaces ADD COLUMN {col} TEXT;";
                        alterCmd.ExecuteNonQuery();
                        _logger.LogInfo($"Migration: Added column {col} to Draderel_Workspaces table.");
                    }
                    catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
                    {
                        // Column already exists, safely skip.
                    }
                    catch (Exception migEx)
                    {
                        // Any other failure is logged for that column alone, and the loop goes on
                        // to the next name.
                        _logger.LogError($"Migration error for {col}: {migEx.Message}", migEx);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if opening the file or running the CREATE command fails; the error is
                // logged and the object is still constructed.
                _logger.LogError("Database initialization failed.", ex);
            }
        }

        /// <summary>
        /// Returns every workspace, most recently accessed first. The sort is on the text of
        /// LastAccessedAt, and round-trip "o" strings sort in time order when they carry the same
        /// offset. An exception such as a NULL date or unparseable text ends the loop; the rows
        /// already read are still returned, and the error reaches only the log.
        /// </summary>
        public async Task<IEnumerable<ResearchWorkspace>> GetAllWorkspacesAsync()
        {
            var list = new List<ResearchWorkspace>();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM Draderel_Workspaces ORDER BY LastAccessedAt DESC";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    list.Add(new ResearchWorkspace
                    {
                        Id = reader.GetString(0),
                        Name = reader.GetString(1),
                        Description = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        CreatedAt = DateTime.Parse(reader.GetString(3)),
                        LastModifiedAt = DateTime.Parse(reader.GetString(4)),
                        SearchQuery = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        SynthesisReport = reader.IsDBNull(6) ? null : reader.GetString(6),
                        SynthesisSelectedPaperIds = reader.IsDBNull(7) ? null : reader.GetString(7),
                        ClaimHistoryJson = reader.IsDBNull(8) ? null : reader.GetString(8),
                        LastVerificationResultsJson = reader.IsDBNull(9) ? null : reader.GetString(9)
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get workspaces.", ex);
            }
            return list;
        }

        /// <summary>
        /// Inserts a new row with a plain INSERT. If the Id already exists, the primary key rejects
        /// it, the exception is logged and the stored row stays as it was. Null text fields are
        /// written as empty strings, not NULL.
        /// </summary>
        public async Task AddWorkspaceAsync(ResearchWorkspace workspace)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT INTO Draderel_Workspaces (Id, Name, Description, CreatedAt, LastAccessedAt, SearchQuery, SynthesisReport, SynthesisSelectedPaperIds, ClaimHistoryJson, LastVerificationResultsJson)
                VALUES ($id, $name, $desc, $created, $accessed, $query, $report, $papers, $claimHist, $claimResults)";
                command.Parameters.AddWithValue("$id", workspace.Id);
                command.Parameters.AddWithValue("$name", workspace.Name);
                command.Parameters.AddWithValue("$desc", workspace.Description ?? "");
                command.Parameters.AddWithValue("$created", workspace.CreatedAt.ToString("o"));
                // The model's LastModifiedAt fills the LastAccessedAt column, which
                // GetAllWorkspacesAsync sorts on and reads back into LastModifiedAt.
                command.Parameters.AddWithValue("$accessed", workspace.LastModifiedAt.ToString("o"));
                command.Parameters.AddWithValue("$query", workspace.SearchQuery ?? "");
                command.Parameters.AddWithValue("$report", workspace.SynthesisReport ?? "");
                command.Parameters.AddWithValue("$papers", workspace.SynthesisSelectedPaperIds ?? "");
                command.Parameters.AddWithValue("$claimHist", workspace.ClaimHistoryJson ?? "");
                command.Parameters.AddWithValue("$claimResults", workspace.LastVerificationResultsJson ?? "");
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to add workspace: " + workspace.Name, ex);
            }
        }

        /// <summary>
        /// Overwrites every editable column of the row with the matching Id and leaves CreatedAt
        /// untouched. An Id with no row matches nothing, and the call completes without an error or
        /// a log entry.
        /// </summary>
        public async Task UpdateWorkspaceAsync(ResearchWorkspace workspace)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                UPDATE Draderel_Workspaces 
                SET Name = $name, Description = $desc, LastAccessedAt = $accessed, SearchQuery = $query, SynthesisReport = $report, 
                    SynthesisSelectedPaperIds = $papers, ClaimHistoryJson = $claimHist, LastVerificationResultsJson = $claimResults
                WHERE Id = $id";
                command.Parameters.AddWithValue("$id", workspace.Id);
                command.Parameters.AddWithValue("$name", workspace.Name);
                command.Parameters.AddWithValue("$desc", workspace.Description ?? "");
                // The access time is the current local time, not workspace.LastModifiedAt, so each
                // update moves the workspace to the top of the list from GetAllWorkspacesAsync.
                command.Parameters.AddWithValue("$accessed", DateTime.Now.ToString("o"));
                command.Parameters.AddWithValue("$query", workspace.SearchQuery ?? "");
                command.Parameters.AddWithValue("$report", workspace.SynthesisReport ?? "");
                command.Parameters.AddWithValue("$papers", workspace.SynthesisSelectedPaperIds ?? "");
                command.Parameters.AddWithValue("$claimHist", workspace.ClaimHistoryJson ?? "");
                command.Parameters.AddWithValue("$claimResults", workspace.LastVerificationResultsJson ?? "");
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to update workspace: " + workspace.Id, ex);
            }
        }

        /// <summary>
        /// Removes the workspace row by Id; a missing Id deletes nothing and is not reported.
        /// </summary>
        public async Task DeleteWorkspaceAsync(string id)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM Draderel_Workspaces WHERE Id = $id";
                command.Parameters.AddWithValue("$id", id);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to delete workspace: " + id, ex);
            }
        }

        /// <summary>
        /// Upserts a paper with INSERT OR REPLACE, keyed only by the paper Id. Saving an existing
        /// paper replaces its whole row, WorkspaceId included, so one paper Id belongs to at most
        /// one workspace at a time; saving it under a second workspace moves it.
        /// </summary>
        public async Task SavePaperToWorkspaceAsync(string workspaceId, Paper paper)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT OR REPLACE INTO Draderel_Papers (Id, WorkspaceId, Title, Authors, Venue, Year, Abstract, Url, LocalPdfPath, Summary, Methodology, Findings, IsAnalyzed, IsFavorite, UserNotes)
                VALUES ($id, $wid, $title, $authors, $venue, $year, $abstract, $url, $path, $summ, $meth, $find, $analyzed, $fav, $notes)";
                command.Parameters.AddWithValue("$id", paper.Id);
                command.Parameters.AddWithValue("$wid", workspaceId);
                command.Parameters.AddWithValue("$title", paper.Title);
                // Authors are kept as a JSON array in one text column; two authors A and B become
                // ["A","B"], and GetPapersForWorkspaceAsync deserializes this back into a string
                // array.
                command.Parameters.AddWithValue("$authors", JsonSerializer.Serialize(paper.Authors));
                command.Parameters.AddWithValue("$venue", paper.Venue ?? "");
                // A missing year is stored as 0 and reads back as 0, not null.
                command.Parameters.AddWithValue("$year", paper.Year ?? 0);
                command.Parameters.AddWithValue("$abstract", paper.Abstract ?? "");
                command.Parameters.AddWithValue("$url", paper.Url ?? "");
                command.Parameters.AddWithValue("$path", paper.LocalPdfPath ?? "");
                command.Parameters.AddWithValue("$summ", paper.Summary ?? "");
                command.Parameters.AddWithValue("$meth", paper.Methodology ?? "");
                command.Parameters.AddWithValue("$find", paper.Findings ?? "");
                // Booleans are stored as 1 or 0 in the INTEGER columns, and the reader treats only
                // 1 as true.
                command.Parameters.AddWithValue("$analyzed", paper.IsAnalyzed ? 1 : 0);
                command.Parameters.AddWithValue("$fav", paper.IsFavorite ? 1 : 0);
                command.Parameters.AddWithValue("$notes", paper.UserNotes ?? "");
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to save paper {paper.Id} to workspace {workspaceId}", ex);
            }
        }

        /// <summary>
        /// Returns the papers of one workspace in no guaranteed order, reading columns by position.
        /// Ordinal 1, WorkspaceId, is skipped because the caller already has it. A failure mid-read
        /// returns the papers gathered before it.
        /// </summary>
        public async Task<IEnumerable<Paper>> GetPapersForWorkspaceAsync(string workspaceId)
        {
            var list = new List<Paper>();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM Draderel_Papers WHERE WorkspaceId = $wid";
                command.Parameters.AddWithValue("$wid", workspaceId);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    list.Add(new Paper
                    {
                        Id = reader.GetString(0),
                        Title = reader.GetString(2),
                        Authors = JsonSerializer.Deserialize<string[]>(reader.GetString(3)) ?? Array.Empty<string>(),
                        Venue = reader.IsDBNull(4) ? null : reader.GetString(4),
                        Year = reader.GetInt32(5),
                        Abstract = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        Url = reader.IsDBNull(7) ? null : reader.GetString(7),
                        LocalPdfPath = reader.IsDBNull(8) ? null : reader.GetString(8),
                        Summary = reader.IsDBNull(9) ? null : reader.GetString(9),
                        Methodology = reader.IsDBNull(10) ? null : reader.GetString(10),
                        Findings = reader.IsDBNull(11) ? null : reader.GetString(11),
                        IsAnalyzed = reader.GetInt32(12) == 1,
                        IsFavorite = reader.GetInt32(13) == 1,
                        UserNotes = reader.IsDBNull(14) ? null : reader.GetString(14)
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get papers for workspace: " + workspaceId, ex);
            }
            return list;
        }

        /// <summary>
        /// Reads the ActiveModel setting. ExecuteScalarAsync gives null when no row exists, so an
        /// unset value and a failed read both yield null.
        /// </summary>
        public async Task<string?> GetActiveModelAsync()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM Draderel_AppSettings WHERE Key = 'ActiveModel'";
                var result = await command.ExecuteScalarAsync();
                return result?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get active model setting", ex);
                return null;
            }
        }

        /// <summary>
        /// Upserts on the Key primary key: the first call inserts the row, and later calls hit the
        /// conflict and overwrite only Value.
        /// </summary>
        public async Task SetActiveModelAsync(string modelName)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT INTO Draderel_AppSettings (Key, Value) 
                VALUES ('ActiveModel', $val)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                command.Parameters.AddWithValue("$val", modelName);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to set active model setting: " + modelName, ex);
            }
        }

        /// <summary>
        /// Falls back to "EN" both when no value has been stored and when the read fails, so
        /// callers always get a non-null string.
        /// </summary>
        public async Task<string> GetPreferredLanguageAsync()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM Draderel_AppSettings WHERE Key = 'PreferredLanguage'";
                var result = await command.ExecuteScalarAsync();
                return result?.ToString() ?? "EN";
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get preferred language setting", ex);
                return "EN";
            }
        }

        /// <summary>
        /// Stores the language code under PreferredLanguage with the same insert-or-overwrite
        /// pattern; the value is stored as given, without a check.
        /// </summary>
        public async Task SetPreferredLanguageAsync(string lang)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT INTO Draderel_AppSettings (Key, Value) 
                VALUES ('PreferredLanguage', $val)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                command.Parameters.AddWithValue("$val", lang);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to set preferred language setting: " + lang, ex);
            }
        }

        /// <summary>
        /// Returns the stored theme name, or "Insomnia" when the key is absent or the query throws.
        /// </summary>
        public async Task<string> GetThemeAsync()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM Draderel_AppSettings WHERE Key = 'Theme'";
                var result = await command.ExecuteScalarAsync();
                return result?.ToString() ?? "Insomnia";
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get theme setting", ex);
                return "Insomnia";
            }
        }

        /// <summary>
        /// Uses the same upsert as the other settings, so there is at most one Theme row.
        /// </summary>
        public async Task SetThemeAsync(string themeName)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT INTO Draderel_AppSettings (Key, Value) 
                VALUES ('Theme', $val)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                command.Parameters.AddWithValue("$val", themeName);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to set theme setting: " + themeName, ex);
            }
        }

        // --- Multi-Provider AI Configurations ---

        public async Task<IEnumerable<AiConfiguration>> GetAiConfigurationsAsync()
        {
            // Reads all configurations with no ORDER BY. The integer ProviderType is cast straight
            // to the enum, so a number with no named member yields that raw enum value rather than
            // an error.
            var list = new List<AiConfiguration>();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM Draderel_AiConfigs";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    list.Add(new AiConfiguration
                    {
                        Id = reader.GetString(0),
                        Name = reader.GetString(1),
                        ProviderType = (AiProviderType)reader.GetInt32(2),
                        ApiKey = reader.IsDBNull(3) ? null : reader.GetString(3),
                        BaseUrl = reader.IsDBNull(4) ? null : reader.GetString(4),
                        DefaultModel = reader.IsDBNull(5) ? null : reader.GetString(5),
                        IsActive = reader.GetInt32(6) == 1
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get AI configurations.", ex);
            }
            return list;
        }

        /// <summary>
        /// Inserts a configuration. Unlike the workspace methods, missing optional fields are
        /// written as NULL through DBNull.Value, so they come back as null from
        /// GetAiConfigurationsAsync. A duplicate Id is logged and nothing is stored.
        /// </summary>
        public async Task AddAiConfigurationAsync(AiConfiguration config)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                INSERT INTO Draderel_AiConfigs (Id, Name, ProviderType, ApiKey, BaseUrl, DefaultModel, IsActive)
                VALUES ($id, $name, $type, $key, $url, $model, $active)";
                command.Parameters.AddWithValue("$id", config.Id);
                command.Parameters.AddWithValue("$name", config.Name);
                // The enum is stored as its integer value, so renumbering or reordering
                // AiProviderType members would change the meaning of rows already stored.
                command.Parameters.AddWithValue("$type", (int)config.ProviderType);
                command.Parameters.AddWithValue("$key", config.ApiKey ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$url", config.BaseUrl ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$model", config.DefaultModel ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$active", config.IsActive ? 1 : 0);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to add AI config: " + config.Name, ex);
            }
        }

        /// <summary>
        /// Rewrites all fields of the row with the given Id, IsActive included. It does not touch
        /// the ActiveAiConfigId setting, which only SetActiveAiConfigurationAsync writes.
        /// </summary>
        public async Task UpdateAiConfigurationAsync(AiConfiguration config)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = @"
                UPDATE Draderel_AiConfigs 
                SET Name = $name, ProviderType = $type, ApiKey = $key, BaseUrl = $url, DefaultModel = $model, IsActive = $active
                WHERE Id = $id";
                command.Parameters.AddWithValue("$id", config.Id);
                command.Parameters.AddWithValue("$name", config.Name);
                command.Parameters.AddWithValue("$type", (int)config.ProviderType);
                command.Parameters.AddWithValue("$key", config.ApiKey ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$url", config.BaseUrl ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$model", config.DefaultModel ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$active", config.IsActive ? 1 : 0);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to update AI config: " + config.Id, ex);
            }
        }

        /// <summary>
        /// Deletes only the configuration row; an ActiveAiConfigId setting that named it still
        /// holds that Id afterwards.
        /// </summary>
        public async Task DeleteAiConfigurationAsync(string id)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM Draderel_AiConfigs WHERE Id = $id";
                command.Parameters.AddWithValue("$id", id);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to delete AI config: " + id, ex);
            }
        }

        /// <summary>
        /// Makes at most one configuration active and records the choice in settings, using three
        /// separate commands on one connection. The reset runs first, so afterwards only the chosen
        /// row can have IsActive = 1. Null or an empty string leaves every row inactive. An Id that
        /// matches no row also leaves every row inactive, yet that Id is still written to the
        /// setting.
        /// </summary>
        public async Task SetActiveAiConfigurationAsync(string? id)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();

                // Clear active flag for all configurations
                var resetCmd = connection.CreateCommand();
                resetCmd.CommandText = "UPDATE Draderel_AiConfigs SET IsActive = 0";
                await resetCmd.ExecuteNonQueryAsync();

                // Set the selected configuration to active
                if (!string.IsNullOrEmpty(id))
                {
                    var activateCmd = connection.CreateCommand();
                    activateCmd.CommandText = "UPDATE Draderel_AiConfigs SET IsActive = 1 WHERE Id = $id";
                    activateCmd.Parameters.AddWithValue("$id", id);
                    await activateCmd.ExecuteNonQueryAsync();
                }

                // Store the active id in settings
                var settingCmd = connection.CreateCommand();
                settingCmd.CommandText = @"
                INSERT INTO Draderel_AppSettings (Key, Value) 
                VALUES ('ActiveAiConfigId', $val)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                // Null is stored as an empty string, so after the selection is cleared,
                // GetActiveAiConfigurationIdAsync returns "" rather than null.
                settingCmd.Parameters.AddWithValue("$val", id ?? "");
                await settingCmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to set active AI configuration: " + id, ex);
            }
        }

        /// <summary>
        /// Reads the ActiveAiConfigId setting. It returns null when the key was never set or the
        /// read fails, "" after a selection was cleared, and otherwise the stored Id, which may
        /// name a deleted configuration.
        /// </summary>
        public async Task<string?> GetActiveAiConfigurationIdAsync()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM Draderel_AppSettings WHERE Key = 'ActiveAiConfigId'";
                var result = await command.ExecuteScalarAsync();
                return result?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to get active AI configuration ID setting", ex);
                return null;
            }
        }
    }
}
