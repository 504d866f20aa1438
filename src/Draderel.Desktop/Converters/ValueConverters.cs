/*
 * Turns bound values into brushes or booleans for XAML bindings. Two converters map a bool to a
 * brush, and a third tests an int against one or more indices given as the binding parameter.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Draderel.Desktop.Converters;

/// <summary>
/// Each instance can set its own brush pair because both brushes are settable properties. Any input
/// that is not a bool, null included, gets FalseBrush.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public IBrush TrueBrush { get; set; } = Brushes.Green;
    public IBrush FalseBrush { get; set; } = Brushes.Red;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return b ? TrueBrush : FalseBrush;
        }
        return FalseBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
public class BoolToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            // Only the exact, case-sensitive parameter "UpdateIcon" selects this pair. Each call
            // builds new brushes rather than sharing instances.
            if (parameter is string param && param == "UpdateIcon")
            {
                return b 
                    ? new SolidColorBrush(Avalonia.Media.Color.Parse("#00FF00")) // Neon Green when update available
                    : new SolidColorBrush(Avalonia.Media.Color.Parse("#80FFFFFF"), 1.0); // Default secondary foreground
            }

            // With any other parameter, or none, true gives red, while false and any input that is
            // not a bool give transparent.
            return b ? Brushes.Red : Brushes.Transparent;
        }
        return Brushes.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class IntToBoolConverter : IValueConverter
{
    /// <summary>
    /// Converts an integer to bool by comparing it with the parameter.
    /// Parameter can be a single index or a comma-separated list of indices.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Returns false unless the value is an int and the parameter is a string. For value 1 with
        // "0,1", the single parse fails, the split gives "0" and "1", and the second entry
        // matches. For value 2 with "0", the result is false at once and the list path is never
        // tried.
        if (value is int v && parameter is string param)
        {
            // Single index mode: "0"
            if (int.TryParse(param, out int index))
                return v == index;
            
            // Comma-separated indices: "0,1"
            var indices = param.Split(',');
            foreach (var idx in indices)
            {
                // Entries that do not parse, such as "a" in "a,2", are skipped rather than failing
                // the whole list.
                if (int.TryParse(idx.Trim(), out int i) && v == i)
                    return true;
            }
        }
        return false;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
