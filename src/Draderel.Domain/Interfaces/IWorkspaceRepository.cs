/*
 * Persistence for workspaces keyed by string id and for the papers saved in each. It also stores
 * app-wide settings: the active model, preferred language, theme, and the stored AI configurations
 * together with the id of the active one, which may be null.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IWorkspaceRepository
{
    Task<IEnumerable<ResearchWorkspace>> GetAllWorkspacesAsync();
    Task AddWorkspaceAsync(ResearchWorkspace workspace);
    Task UpdateWorkspaceAsync(ResearchWorkspace workspace);
    Task DeleteWorkspaceAsync(string id);

    Task SavePaperToWorkspaceAsync(string workspaceId, Paper paper);
    Task<IEnumerable<Paper>> GetPapersForWorkspaceAsync(string workspaceId);

    Task<string?> GetActiveModelAsync();
    Task SetActiveModelAsync(string modelName);
    Task<string> GetPreferredLanguageAsync();
    Task SetPreferredLanguageAsync(string lang);
    Task<string> GetThemeAsync();
    Task SetThemeAsync(string themeName);

    Task<IEnumerable<AiConfiguration>> GetAiConfigurationsAsync();
    Task AddAiConfigurationAsync(AiConfiguration config);
    Task DeleteAiConfigurationAsync(string id);
    Task SetActiveAiConfigurationAsync(string? id);
    Task<string?> GetActiveAiConfigurationIdAsync();
}
