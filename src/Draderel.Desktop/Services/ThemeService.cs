/*
 * Keeps a fixed table of named color palettes and applies one by writing its colors into the
 * application's resource dictionary. The choice is persisted through the workspace repository.
 * InitializeAsync reads the saved name and passes it to SetThemeAsync, the one path that validates
 * a name, records it, saves it and applies it, in that order. Until a valid theme is set,
 * CurrentTheme reports "Insomnia" while the resources keep whatever the markup defined.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.Services;

public class ThemeService : IThemeService
{
    private readonly IWorkspaceRepository _repository;
    /// <summary>
    /// Starts as "Insomnia" without that palette being applied. The value changes only when
    /// SetThemeAsync accepts a name.
    /// </summary>
    public string CurrentTheme { get; private set; } = "Insomnia";

    /// <summary>
    /// Maps theme name to resource key to color. All six themes define the same eighteen keys. A
    /// new theme must define every one of them, because applying a theme only overwrites the keys
    /// it has, so a missing key would keep the previous theme's color. Names use the dictionary's
    /// default case-sensitive comparer, so "obsidian" does not match "Obsidian". Eight-digit values
    /// carry an alpha byte before the color bytes.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Color>> _themes = new()
    {
        ["Insomnia"] = new()
        {
            { "VoidDarkColor", Color.Parse("#020005") },
            { "DeepEtherColor", Color.Parse("#0D001A") },
            { "RoyalGoldColor", Color.Parse("#FFD700") },
            { "DeepPurpleColor", Color.Parse("#330080") },
            { "NeonPurpleColor", Color.Parse("#8A2BE2") },
            { "StatusGreenColor", Color.Parse("#00C853") },
            { "StatusRedColor", Color.Parse("#D50000") },
            { "TextPrimaryColor", Color.Parse("#F0F0FF") },
            { "TextSecondaryColor", Color.Parse("#9090A0") },
            { "GlassFillColor", Color.Parse("#08FFFFFF") },
            { "GlassBorderColor", Color.Parse("#15FFFFFF") },
            { "SelectionColor", Color.Parse("#308A2BE2") },
            { "AppBarBackgroundColor", Color.Parse("#AA050010") },
            { "NotificationBackgroundColor", Color.Parse("#CC100518") },
            { "IconForegroundColor", Color.Parse("#80FFFFFF") },
            { "ExperimentalBgTop", Color.Parse("#050010") },
            { "ExperimentalBgMid", Color.Parse("#100025") },
            { "ExperimentalBgBot", Color.Parse("#020008") }
        },
        ["Obsidian"] = new()
        {
            { "VoidDarkColor", Color.Parse("#000000") },
            { "DeepEtherColor", Color.Parse("#101010") },
            { "RoyalGoldColor", Color.Parse("#E5E4E2") },
            { "DeepPurpleColor", Color.Parse("#202020") },
            { "NeonPurpleColor", Color.Parse("#404040") },
            { "StatusGreenColor", Color.Parse("#00C853") },
            { "StatusRedColor", Color.Parse("#D50000") },
            { "TextPrimaryColor", Color.Parse("#FFFFFF") },
            { "TextSecondaryColor", Color.Parse("#A0A0A0") },
            { "GlassFillColor", Color.Parse("#05FFFFFF") },
            { "GlassBorderColor", Color.Parse("#20FFFFFF") },
            { "SelectionColor", Color.Parse("#30FFFFFF") },
            { "AppBarBackgroundColor", Color.Parse("#AA000000") },
            { "NotificationBackgroundColor", Color.Parse("#E0101010") },
            { "IconForegroundColor", Color.Parse("#A0FFFFFF") },
            { "ExperimentalBgTop", Color.Parse("#151515") },
            { "ExperimentalBgMid", Color.Parse("#080808") },
            { "ExperimentalBgBot", Color.Parse("#000000") }
        },
        ["Sanguine"] = new()
        {
            { "VoidDarkColor", Color.Parse("#050000") },
            { "DeepEtherColor", Color.Parse("#1A0000") },
            { "RoyalGoldColor", Color.Parse("#D4AF37") },
            { "DeepPurpleColor", Color.Parse("#400000") },
            { "NeonPurpleColor", Color.Parse("#800000") },
            { "StatusGreenColor", Color.Parse("#00C853") },
            { "StatusRedColor", Color.Parse("#FF4040") },
            { "TextPrimaryColor", Color.Parse("#FFFFFF") },
            { "TextSecondaryColor", Color.Parse("#C0A0A0") },
            { "GlassFillColor", Color.Parse("#10FF0000") },
            { "GlassBorderColor", Color.Parse("#30FF0000") },
            { "SelectionColor", Color.Parse("#40FF0000") },
            { "AppBarBackgroundColor", Color.Parse("#AA100000") },
            { "NotificationBackgroundColor", Color.Parse("#CC180505") },
            { "IconForegroundColor", Color.Parse("#A0FFA0A0") },
            { "ExperimentalBgTop", Color.Parse("#200000") },
            { "ExperimentalBgMid", Color.Parse("#080000") },
            { "ExperimentalBgBot", Color.Parse("#050000") }
        },
        ["Emerald"] = new()
        {
            { "VoidDarkColor", Color.Parse("#000200") },
            { "DeepEtherColor", Color.Parse("#001A05") },
            { "RoyalGoldColor", Color.Parse("#FFC125") },
            { "DeepPurpleColor", Color.Parse("#003311") },
            { "NeonPurpleColor", Color.Parse("#00C853") },
            { "StatusGreenColor", Color.Parse("#69F0AE") },
            { "StatusRedColor", Color.Parse("#FF5252") },
            { "TextPrimaryColor", Color.Parse("#F0FFF0") },
            { "TextSecondaryColor", Color.Parse("#80A080") },
            { "GlassFillColor", Color.Parse("#0800FF00") },
            { "GlassBorderColor", Color.Parse("#1500FF00") },
            { "SelectionColor", Color.Parse("#3000C853") },
            { "AppBarBackgroundColor", Color.Parse("#AA000500") },
            { "NotificationBackgroundColor", Color.Parse("#CC000502") },
            { "IconForegroundColor", Color.Parse("#80A0FFA0") },
            { "ExperimentalBgTop", Color.Parse("#002005") },
            { "ExperimentalBgMid", Color.Parse("#000802") },
            { "ExperimentalBgBot", Color.Parse("#000200") }
        },
        ["Amethyst"] = new()
        {
            { "VoidDarkColor", Color.Parse("#050005") },
            { "DeepEtherColor", Color.Parse("#1A001A") },
            { "RoyalGoldColor", Color.Parse("#00FFFF") },
            { "DeepPurpleColor", Color.Parse("#330033") },
            { "NeonPurpleColor", Color.Parse("#DA70D6") },
            { "StatusGreenColor", Color.Parse("#00E676") },
            { "StatusRedColor", Color.Parse("#FF4081") },
            { "TextPrimaryColor", Color.Parse("#FFF0FF") },
            { "TextSecondaryColor", Color.Parse("#A080A0") },
            { "GlassFillColor", Color.Parse("#08FF00FF") },
            { "GlassBorderColor", Color.Parse("#15FF00FF") },
            { "SelectionColor", Color.Parse("#30DA70D6") },
            { "AppBarBackgroundColor", Color.Parse("#AA050005") },
            { "NotificationBackgroundColor", Color.Parse("#CC050005") },
            { "IconForegroundColor", Color.Parse("#80FFA0FF") },
            { "ExperimentalBgTop", Color.Parse("#200020") },
            { "ExperimentalBgMid", Color.Parse("#080008") },
            { "ExperimentalBgBot", Color.Parse("#050005") }
        },
        ["Sapphire"] = new()
        {
            { "VoidDarkColor", Color.Parse("#000205") },
            { "DeepEtherColor", Color.Parse("#000A1A") },
            { "RoyalGoldColor", Color.Parse("#00E5FF") },
            { "DeepPurpleColor", Color.Parse("#001040") },
            { "NeonPurpleColor", Color.Parse("#2962FF") },
            { "StatusGreenColor", Color.Parse("#00C853") },
            { "StatusRedColor", Color.Parse("#D50000") },
            { "TextPrimaryColor", Color.Parse("#F0F8FF") },
            { "TextSecondaryColor", Color.Parse("#8090A0") },
            { "GlassFillColor", Color.Parse("#080080FF") },
            { "GlassBorderColor", Color.Parse("#150080FF") },
            { "SelectionColor", Color.Parse("#302962FF") },
            { "AppBarBackgroundColor", Color.Parse("#AA000205") },
            { "NotificationBackgroundColor", Color.Parse("#CC000205") },
            { "IconForegroundColor", Color.Parse("#80A0C0FF") },
            { "ExperimentalBgTop", Color.Parse("#001030") },
            { "ExperimentalBgMid", Color.Parse("#000515") },
            { "ExperimentalBgBot", Color.Parse("#000205") }
        }
    };

    /// <summary>
    /// The repository is used only to load and save the chosen theme name.
    /// </summary>
    public ThemeService(IWorkspaceRepository repository)
    {
        _repository = repository;
    }

    public async Task InitializeAsync()
    {
        var savedTheme = await _repository.GetThemeAsync();
        // Passing the saved name through SetThemeAsync validates it exactly like a user choice. An
        // unknown name leaves the markup defaults in place. A known name is first written back to
        // the repository unchanged and then applied.
        await SetThemeAsync(savedTheme);
    }

    public async Task SetThemeAsync(string themeName)
    {
        // Unknown names return silently: nothing is stored, CurrentTheme keeps its last value and
        // no resources change.
        if (!_themes.ContainsKey(themeName)) return;

        CurrentTheme = themeName;
        // Saving happens before applying. If the repository call throws, CurrentTheme already
        // names the new theme while the window still shows the old colors.
        await _repository.SetThemeAsync(themeName);
        ApplyTheme(themeName);
    }

    /// <summary>
    /// Returns the theme table's key collection, which is exactly the set of names SetThemeAsync
    /// accepts.
    /// </summary>
    public IEnumerable<string> GetAvailableThemes() => _themes.Keys;

    private void ApplyTheme(string themeName)
    {
        // The lookup cannot miss when called from SetThemeAsync, which checks the key first. A
        // name that has not been checked would throw KeyNotFoundException here.
        var themeColors = _themes[themeName];
        // The null-forgiving access below requires the Avalonia application to exist before a
        // theme is applied. Otherwise reading Resources throws.
        var app = Application.Current;

        // Apply to the Application Resources directly
        var resources = app!.Resources;
        foreach (var color in themeColors)
        {
            // Assigning by key adds or replaces each entry, so after the loop every one of these
            // keys holds the color of the theme just applied.
            resources[color.Key] = color.Value;
        }
    }
}
