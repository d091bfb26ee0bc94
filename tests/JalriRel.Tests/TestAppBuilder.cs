/*
 * Registers a headless Avalonia test application for xUnit with parallel test runs turned off, and
 * points XDG_DATA_HOME at a temporary folder before configuring the app.
 */
using Avalonia;
using Avalonia.Headless;
using Xunit;
using JalriRel.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalriRel.Tests;

/// <summary>Application Avalonia sans affichage ; les fichiers écrits vont dans un dossier temporaire.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The process id keeps separate test runs from sharing one folder.
        var data = Path.Combine(Path.GetTempPath(), "jalrirel-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(data);
        // Set before configuring the app, so anything started afterwards that reads XDG_DATA_HOME
        // sees the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
