/*
 * Headless Avalonia and plain xUnit tests of the home shell. They cover navigation and the licence
 * banner, refusal of licence keys and export of an activation request, and a language switch saved
 * to the settings file. A last test scans src to check that every localization key used exists in
 * each supported language file. LocalizationService is a shared singleton, so the language test
 * restores fr-FR in its finally block.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalriRel.Services;
using JalriRel.ViewModels;
using JalriRel.Views;
using Xunit;

namespace JalriRel.Tests;

/// <summary>Fenêtre d'accueil, licence, langue, aide et à propos, console.</summary>
public class HomeTests
{
    [AvaloniaFact]
    public void Home_window_opens_on_home_with_banner_footer_and_sections()
    {
        var vm = new HomeWindowViewModel();
        var window = new HomeWindow { DataContext = vm };
        window.Show();
        // Drains work posted to the dispatcher, such as culture relabelling, before the assertions
        // run.
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.IsHomeSection);
        // Without a valid licence the home screen shows the blocked banner, and Connect cannot
        // execute.
        Assert.True(vm.ShowLicenseBlockedBanner);
        Assert.Equal(LocalizationService.Instance.GetString("Home.Footer.NoSessions"), vm.SessionsFooterLabel);
        vm.OpenLicenseFromBannerCommand.Execute(null);
        Assert.True(vm.IsLicenseSection && vm.AppSettingsVm.IsLicenseSection && vm.IsAppSettingsEmbedded);
        vm.NavigateHelpCommand.Execute(null);
        Assert.Equal(LocalizationService.Instance.GetString("Home.Header.HelpSubtitle"), vm.HeaderSubtitle);
        Assert.False(vm.ConfigVm.ConnectCommand.CanExecute(null));
        window.Close();
    }

    [AvaloniaFact]
    public void Licence_page_refuses_empty_and_made_up_keys_and_exports_an_activation_request()
    {
        var vm = new ApplicationSettingsViewModel();
        // An empty key reports the empty-key message rather than the validator's refusal.
        vm.ApplyLicenseCommand.Execute(null);
        Assert.Equal(LocalizationService.Instance.GetString("App.License.Empty"), vm.StatusMessage);

        vm.LicenseKey = "ABCD-1234-FAKE";
        vm.ApplyLicenseCommand.Execute(null);
        Assert.Equal(MedProtocol.Licensing.LicenseValidator.RefusalMessage, vm.StatusMessage);
        // A refused key leaves LicenseManager without valid access.
        Assert.False(LicenseManager.Instance.HasValidAccess);

        var path = Path.Combine(Path.GetTempPath(), $"activation-{Guid.NewGuid():N}.json");
        // Replaces the save picker, so the export writes to a temporary path without opening a
        // dialog.
        vm.SaveActivationRequestPathAsync = () => Task.FromResult<string?>(path);
        vm.ExportActivationRequestCommand.Execute(null);
        // Without an organization, the export reports that one is required.
        Assert.Equal(LocalizationService.Instance.GetString("App.License.OrganizationRequired"), vm.StatusMessage);
        vm.ActivationOrganization = "Laboratoire Test";
        vm.ExportActivationRequestCommand.Execute(null);
        // The exported JSON must carry the organization, plus the install id and fingerprint shown
        // on the page.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal("Laboratoire Test", doc.RootElement.GetProperty("Organization").GetString());
        Assert.Equal(vm.InstallId, doc.RootElement.GetProperty("InstallId").GetString());
        Assert.Equal(vm.MachineFingerprintValue, doc.RootElement.GetProperty("MachineFingerprint").GetString());
    }

    [Fact]
    public void Release_start_refuses_without_a_valid_licence()
    {
        using var license = new SimulatorLicenseManager();
        // With no arguments and no licence, the start fails and no token is set.
        Assert.False(license.BootstrapAndValidate([]));
        Assert.Null(license.CurrentToken);
    }

    [AvaloniaFact]
    public void Applying_english_relabels_the_shell_and_is_kept_for_the_next_start()
    {
        var home = new HomeWindowViewModel();
        var settings = home.AppSettingsVm;
        try
        {
            settings.SelectedLanguage = settings.AvailableLanguages.First(l => l.Code == "en-US");
            settings.ApplyLanguageCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Home", home.HeaderTitle);
            Assert.Equal("No open session", home.SessionsFooterLabel);
            Assert.Contains("en-US", File.ReadAllText(LocalizationService.SettingsPath));
        }
        finally
        {
            // Restores French with the persist flag, so later tests and starts see it; the final
            // assertion shows that relabelling works in both directions.
            LocalizationService.Instance.SetCulture("fr-FR", true);
        }
        Assert.Equal("Accueil", home.HeaderTitle);
    }

    [Fact]
    public void Every_localization_key_used_exists_in_all_eight_languages()
    {
        // Goes five levels up from the test output folder to reach the repository's src.
        var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
        var used = new HashSet<string>();
        // The first group matches quoted keys with one of the listed prefixes; the second matches
        // bracketed markup keys followed by ", Source". Lines starting with // are skipped.
        var pattern = new Regex(@"""((?:App|Config|Home|Lang|License|Manual|Session|Settings)\.[A-Za-z0-9.]+)""|\[([A-Z][A-Za-z]+\.[A-Za-z.]+)\], Source");
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".axaml")))
            foreach (var line in File.ReadLines(file).Where(l => !l.TrimStart().StartsWith("//")))
                foreach (Match m in pattern.Matches(line))
                    used.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

        Assert.NotEmpty(used);
        foreach (var culture in LocalizationService.SupportedCultures)
        {
            var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(src, "Localization/Lang", culture[..2] + ".json")))!.Keys;
            // Collects every missing key along with its culture, so a failure lists all of them at
            // once.
            Assert.Empty(used.Where(k => !keys.Contains(k)).Select(k => $"{culture}: {k}"));
        }
    }
}
