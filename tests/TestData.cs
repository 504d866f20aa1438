using System.Runtime.CompilerServices;

namespace Draderel.Tests;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME on Linux) at a fresh temp folder
/// before any test runs, so the database, logs and stored files never touch the user's own.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "draderel-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
