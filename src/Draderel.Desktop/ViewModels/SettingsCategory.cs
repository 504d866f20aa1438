/*
 * Names three settings groups: appearance, intelligence and general options, in that order.
 */
namespace Draderel.Desktop.ViewModels;

public enum SettingsCategory
{
    Appearance,
    Intelligence,
    General
}
