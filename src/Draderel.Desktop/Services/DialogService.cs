/*
 * Opens the application's dialogs and file picker, each time on a new window owned by the classic
 * desktop main window. Window-only dialogs take the caller's view model as DataContext and
 * complete when the window closes. Result dialogs return whatever value the window closes with.
 * Without a classic desktop lifetime nothing is shown. Result-returning methods fall back to
 * false, null or an empty array when there is no main window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Draderel.Domain.Interfaces;
using Draderel.Desktop.Views;

namespace Draderel.Desktop.Services;

public class DialogService : IDialogService
{
    public async Task ShowSettingsAsync(object settingsVm)
    {
        var window = new SettingsWindow
        {
            DataContext = settingsVm
        };

        // If the lifetime is not classic desktop, the window is created but never shown, and the
        // task completes at once.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            if (lifetime.MainWindow != null)
            {
                await window.ShowDialog(lifetime.MainWindow);
            }
            else
            {
                // Without a main window, the window opens non-modal and the returned task
                // completes immediately instead of waiting for the window to close.
                window.Show();
            }
        }
    }

    public async Task ShowAboutAsync(object aboutVm)
    {
        var window = new AboutWindow
        {
            DataContext = aboutVm
        };

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            if (lifetime.MainWindow != null)
            {
                await window.ShowDialog(lifetime.MainWindow);
            }
            else
            {
                window.Show();
            }
        }
    }

    public async Task<bool> ShowConfirmationAsync(string title, string message)
    {
        var dialog = new ConfirmationWindow();
        dialog.SetContent(title, message);

        // Unlike the settings and about windows, this dialog is never shown unowned. With no main
        // window the answer is false, which a caller cannot tell apart from a declined
        // confirmation.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
        {
            return await dialog.ShowDialog<bool>(lifetime.MainWindow);
        }

        return false;
    }

    public async Task<string?> ShowInputAsync(string title, string message, string defaultText = "")
    {
        var dialog = new InputWindow();
        dialog.SetContent(title, message, defaultText);

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
        {
            return await dialog.ShowDialog<string?>(lifetime.MainWindow);
        }

        return null;
    }

    public async Task<string[]> ShowOpenFileDialogAsync(string title, string[] extensions)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
        {
            var storageProvider = lifetime.MainWindow.StorageProvider;
            
            // Each extension becomes its own filter. For example, "json" gives a filter titled
            // "JSON" that matches "*.json", so extensions are passed without a leading dot.
            var filters = new System.Collections.Generic.List<FilePickerFileType>();
            foreach (var ext in extensions)
            {
                filters.Add(new FilePickerFileType(ext.ToUpper())
                {
                    Patterns = new[] { $"*.{ext}" }
                });
            }

            var options = new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = true,
                FileTypeFilter = filters
            };

            var files = await storageProvider.OpenFilePickerAsync(options);
            // Picked files come back as local file-system paths. Several files can be chosen, and
            // cancelling the picker yields an empty array.
            return files.Select(f => f.Path.LocalPath).ToArray();
        }
        return Array.Empty<string>();
    }

    public async Task ShowManageCategoriesAsync(object vm)
    {
        var window = new ManageCategoriesWindow { DataContext = vm };
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            if (lifetime.MainWindow != null)
            {
                await window.ShowDialog(lifetime.MainWindow);
            }
            else
            {
                window.Show();
            }
        }
    }

    public async Task<Guid?> ShowAssignCategoryAsync(object vm)
    {
        var dialog = new AssignCategoryWindow { DataContext = vm };
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
        {
            return await dialog.ShowDialog<Guid?>(lifetime.MainWindow);
        }
        return null;
    }

    public async Task<Draderel.Domain.Models.AiConfiguration?> ShowAddAiProviderAsync()
    {
        // Unlike the other dialogs, this one builds its own view model instead of taking one. It
        // yields the configuration the window closes with, or null.
        var vm = new ViewModels.AddAiProviderViewModel();
        var dialog = new AddAiProviderWindow { DataContext = vm };
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
        {
            return await dialog.ShowDialog<Draderel.Domain.Models.AiConfiguration?>(lifetime.MainWindow);
        }
        return null;
    }
}
