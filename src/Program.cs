using System;
using System.Text;
using Avalonia;
using JalriRel.Services;

namespace JalriRel;

sealed class Program
{
    /// <summary>
    /// Initialization code. Don't use any Avalonia, third-party APIs or any
    /// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    /// yet and stuff might break.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        var app = BuildAvaloniaApp();

        #if DEBUG
            app.StartWithClassicDesktopLifetime(args);
        #else
            var license = new SimulatorLicenseManager();
            if (!license.BootstrapAndValidate(args))
            {
                Console.Error.WriteLine("La licence est invalide, expirée ou absente. Arrêt du logiciel.");
                Environment.ExitCode = 2;
                return;
            }
            Environment.SetEnvironmentVariable("MP_LISSIM_LICENSE_TOKEN", license.CurrentToken);
            app.StartWithClassicDesktopLifetime(args);
            license.Dispose();
        #endif
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
