namespace Draderel.Domain.Constants;

public static class DraderelConstants
{
    /// <summary>
    /// Where Velopack looks for released versions; only an installed release ever asks it.
    /// </summary>
    public const string UpdateUrl = "https://draderel.app/releases";

    public static string GetUpdateUrl() => UpdateUrl;
}
