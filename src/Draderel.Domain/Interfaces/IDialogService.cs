using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

/// <summary>
/// View models are passed as object, so the domain needs no reference to the desktop project.
/// </summary>
public interface IDialogService
{
    Task ShowSettingsAsync(object settingsVm);
    Task ShowAboutAsync(object aboutVm);
    Task<bool> ShowConfirmationAsync(string title, string message);
    Task<string?> ShowInputAsync(string title, string message, string defaultText = "");
    Task<string[]> ShowOpenFileDialogAsync(string title, string[] extensions);
    Task ShowManageCategoriesAsync(object vm);
    Task<Guid?> ShowAssignCategoryAsync(object vm);
    Task<AiConfiguration?> ShowAddAiProviderAsync();
}
