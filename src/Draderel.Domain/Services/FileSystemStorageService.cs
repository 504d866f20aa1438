/*
 * Moves document files between user paths and an app-owned folder for each workspace, keeping the
 * storage repository in step. Import copies the file first and records it only after the copy
 * finishes; delete removes the file and then the record. Open and reveal start external programs
 * chosen for the operating system through one launcher, which logs its failures instead of
 * throwing them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

/// <summary>
/// Keeps imported files under Draderel/Storage/{workspace id} in the local application data
/// folder and records them in the storage repository. Opening hands the path to the desktop's
/// opener.
/// </summary>
public class FileSystemStorageService : IStorageService
{
    private readonly IStorageRepository _repository;
    private readonly ILoggerService _logger;
    private readonly string _storageRoot;

    public FileSystemStorageService(IStorageRepository repository, ILoggerService logger)
    {
        _repository = repository;
        _logger = logger;
        _storageRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draderel", "Storage");
    }

    public async Task<StoredDocument> ImportFileAsync(Guid workspaceId, string sourcePath, Guid? categoryId)
    {
        var document = new StoredDocument
        {
            WorkspaceId = workspaceId,
            CategoryId = categoryId,
            FileName = Path.GetFileName(sourcePath)
        };
        // The workspace folder is created on demand; CreateDirectory does nothing if the folder
        // already exists.
        string folder = Path.Combine(_storageRoot, workspaceId.ToString());
        Directory.CreateDirectory(folder);
        // The document id keeps two imports of the same file name apart.
        document.FilePath = Path.Combine(folder, $"{document.Id}_{document.FileName}");
        // The copy finishes and both streams close before the record is added, so a copy that
        // throws adds no record.
        using (var source = File.OpenRead(sourcePath))
        using (var target = File.Create(document.FilePath))
        {
            await source.CopyToAsync(target);
        }

        await _repository.AddDocumentAsync(document);
        _logger.LogInfo($"Imported {document.FileName} into storage.");
        return document;
    }

    public async Task DeleteFileAsync(StoredDocument document)
    {
        // A missing file is not an error; the record is still deleted.
        if (File.Exists(document.FilePath)) File.Delete(document.FilePath);
        await _repository.DeleteDocumentAsync(document.Id);
        _logger.LogInfo($"Deleted {document.FileName} from storage.");
    }

    public Task OpenFileAsync(StoredDocument document)
    {
        Launch(document.FilePath);
        return Task.CompletedTask;
    }

    public Task ShowInFileExplorerAsync(StoredDocument document)
    {
        // Windows and macOS select the file in their file manager; other systems open the
        // containing folder instead.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            Launch("explorer.exe", $"/select,{document.FilePath}");
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            Launch("open", "-R", document.FilePath);
        else
            Launch(Path.GetDirectoryName(document.FilePath)!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// One argument goes to the platform's default opener (xdg-open on Linux, open on macOS, the
    /// shell on Windows); more arguments start the named program with them.
    /// </summary>
    private void Launch(string target, params string[] arguments)
    {
        try
        {
            // Shell execution starts off, so the named program runs directly unless the Windows
            // branch turns it on.
            var startInfo = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
            // Each explicit argument goes in through ArgumentList, so a path with spaces stays a
            // single argument.
            if (arguments.Length > 0)
            {
                startInfo.FileName = target;
                foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows a bare path is opened through the shell, which picks the associated
                // program.
                startInfo.FileName = target;
                startInfo.UseShellExecute = true;
            }
            else
            {
                startInfo.FileName = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open";
                startInfo.ArgumentList.Add(target);
            }
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Errors from starting the process are logged, not thrown, so the calling open or
            // reveal still completes.
            _logger.LogError($"Could not open: {target}", ex);
        }
    }
}
