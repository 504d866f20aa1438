/*
 * Declares a contract for applying named visual themes asynchronously and listing the available
 * theme names.
 */
namespace Draderel.Desktop.Services;

public interface IThemeService
{
    Task SetThemeAsync(string themeName);
    Task InitializeAsync();
    IEnumerable<string> GetAvailableThemes();
    string? CurrentTheme { get; }
}
