/*
 * Defines a view that only loads its markup, plus a one-way converter that turns a role value into
 * a themed resource by matching keywords in its uppercased text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Draderel.Desktop.Views;

public partial class VerifyView : UserControl
{
    public VerifyView()
    {
        InitializeComponent();
    }
}

public class RoleToBrushConverter : IValueConverter
{
    public static readonly RoleToBrushConverter Instance = new RoleToBrushConverter();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        string? role = value?.ToString()?.ToUpperInvariant();
        // Used when the value is null or matches no keyword.
        string resourceKey = "RoyalGold";

        if (role != null) 
        {
            // Checks run in order and match substrings, so "supporting claim" contains CLAIM and
            // gets DraderelMain.
            if (role.Contains("MAIN") || role.Contains("CLAIM")) resourceKey = "DraderelMain";
            else if (role.Contains("SUPPORTING") || role.Contains("SUPPORT")) resourceKey = "DraderelSupporting";
            else if (role.Contains("OPPOSING") || role.Contains("OPPOSE")) resourceKey = "DraderelOpposing";
            else if (role.Contains("RELATED")) resourceKey = "DraderelRelated";
        }

        // Looks the key up for the current theme variant; yields null without an application or
        // resource.
        if (Application.Current is { } app && app.TryGetResource(resourceKey, app.ActualThemeVariant, out object? resource))
            return resource;

        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Conversion runs one way only.
        return null;
    }
}
