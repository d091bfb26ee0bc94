using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.ViewModels;
using JalriRel.Views;
using NorveRel.Paths;
using Xunit;

namespace JalriRel.Tests;

/// <summary>Catalogues 0078 et résultats codés, paramètres, banques de scénarios et de résultats.</summary>
public class ParametersTests
{
    public ParametersTests() => Directory.CreateDirectory(AppPaths.ConfigFolder);

    private static object? Call(ParametersViewModel vm, string name, params object?[] args) =>
        typeof(ParametersViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args);

    [AvaloniaFact]
    public void Catalogue_dialogs_save_codes_that_new_stores_read_back()
    {
        var flagsFile = AppPaths.File("hl7-0078-flags.json");
        var encodedFile = AppPaths.File("encoded-results.json");
        File.Delete(flagsFile);
        File.Delete(encodedFile);
        try
        {
            Assert.Equal(["H", "L", "A", "N"], new Hl70078FlagsStore().GetDefinitions().Select(d => d.Value));
            Assert.Empty(new EncodedResultCatalogStore().GetDefinitions());
            var flags = new Hl70078FlagsDialogViewModel(new Hl70078FlagsStore());
            var dlg = new Hl70078FlagsDialog { DataContext = flags };
            dlg.Show();
            flags.AddRowCommand.Execute(null);
            (flags.Rows[^1].Value, flags.Rows[^1].Description) = ("Z", "Zone grise");
            flags.SaveCommand.Execute(dlg);
            Assert.False(dlg.IsVisible);
            Assert.Equal("Zone grise", LabHl7Messages.DescribeFlags("Z", new Hl70078FlagsStore().GetDefinitions()));

            var enc = new EncodedResultsDialogViewModel(new EncodedResultCatalogStore());
            var edlg = new EncodedResultsDialog { DataContext = enc };
            edlg.Show();
            enc.AddRowCommand.Execute(null);
            (enc.Rows[^1].Value, enc.Rows[^1].AbnormalFlag) = ("NEG", "N");
            enc.AddRowCommand.Execute(null);
            (enc.Rows[^1].Value, enc.Rows[^1].AbnormalFlag) = ("EQV", "A");
            enc.SelectedRow = enc.Rows.First(r => r.Value == "NEG");
            enc.RemoveSelectedCommand.Execute(null);
            enc.SaveCommand.Execute(edlg);
            var back = new EncodedResultCatalogStore().GetDefinitions();
            Assert.Equal("A", back.Single().AbnormalFlag);
        }
        finally
        {
            File.Delete(flagsFile);
            File.Delete(encodedFile);
        }
    }

    [AvaloniaFact]
    public void Parameters_tab_scrolls_to_its_buttons_and_labels_follow_protocol_and_source()
    {
        using var home = new HomeWindowViewModel();
        var w = new ConfigurationWindow { DataContext = home.ConfigVm };
        w.Show();
        w.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        var import = w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Importer des paramètres…"));
        import.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        Assert.InRange(import.TranslatePoint(new Point(0, import.Bounds.Height), w)!.Value.Y, 0, w.ClientSize.Height);
        w.Close();

        var p = home.ParamsVm;
        var raised = new HashSet<string?>();
        p.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        p.SelectedProtocol = p.AvailableProtocols.First(x => x != p.SelectedProtocol);
        p.SelectedSimulationSource = p.AvailableSimulationSources.First(x => x != p.SelectedSimulationSource);
        Assert.Superset(new HashSet<string?> { "SupportedCatalogVersionsLabel", "ShowSampleScenarioControls" }, raised);
    }

    [AvaloniaFact]
    public void Apply_sets_the_status_message()
    {
        using var home = new HomeWindowViewModel();
        var p = home.ParamsVm;
        p.SelectedSampleScenario = "Lipémie";
        p.ApplyCommand.Execute(null);
        Assert.Equal("Scénario Lipémie appliqué.", p.ApplyStatusMessage);
    }

    [AvaloniaFact]
    public void Exported_parameters_file_restores_changed_settings_on_import()
    {
        using var home = new HomeWindowViewModel();
        var p = home.ParamsVm;
        p.SelectedProtocol = LisProtocolSpecs.Hl7V251;
        p.SelectedCatalogVersion = "BIO-2025";
        p.SelectedAnalyzer = "VITROS 3600";
        p.ScenarioClinical2 = "Bilan thyroïdien";
        p.AddTestCommand.Execute(null);
        (p.Tests[0].LisCode, p.Tests[0].ProbabilityRaw, p.Tests[0].IsOptional) = ("TSH", "30", true);
        var path = Path.Combine(Path.GetTempPath(), $"params-{Guid.NewGuid():N}.json");
        var json = JsonSerializer.Serialize(Call(p, "BuildProfilePayload"));
        File.WriteAllText(path, json);

        using var other = new HomeWindowViewModel();
        var q = other.ParamsVm;
        Call(q, "ApplyProfilePayload", JsonSerializer.Deserialize<SimulatorProfilePayload>(File.ReadAllText(path)));
        File.Delete(path);
        Assert.Equal(json, JsonSerializer.Serialize(Call(q, "BuildProfilePayload")));
        Assert.Equal(["2.5.1", "BIO-2025"], q.AvailableCatalogVersions);
        Assert.False(q.IsAstmProtocolActive);
    }

    [AvaloniaFact]
    public void Multi_sample_report_warns_and_drops_an_active_line_without_probability()
    {
        using var home = new HomeWindowViewModel();
        var p = home.ParamsVm;
        p.SelectedSimulationSource = "Question multi-échantillons";
        p.AddTestCommand.Execute(null);
        (p.Tests[0].LisCode, p.Tests[0].ProbabilityRaw) = ("GLU", "40");
        p.AddTestCommand.Execute(null);
        p.Tests[1].LisCode = "CRE";
        p.GenerateMultiSampleProbabilityReportCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["GLU"], p.Tests.Select(t => t.LisCode));
        Assert.Contains("GLU 40 %", p.ApplyStatusMessage);
        Assert.Contains(ToastNotificationManager.Toasts, t => t.Kind == "warning" && t.Message.StartsWith("CRE supprimé"));
    }

    [Fact]
    public void Scenario_banks_saved_through_the_simulation_service_are_read_by_a_new_store()
    {
        try
        {
            var svc = new LisSimulationService(new ResultCatalogManager());
            var dialog = new ScenarioBanksDialogViewModel();
            object? Dlg(string name, params object?[] args) =>
                typeof(ScenarioBanksDialogViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, args);
            Dlg("Initialize", svc.CurrentScenarioBanksData! with { Clinical = ["Bilan X"], BirthDates = ["25/12/1980"] });
            dialog.AddLastNameCommand.Execute(null);
            dialog.LastNames[^1].Text = "ZOLA";
            svc.CurrentScenarioBanksData = (ScenarioBanksDialogResult)Dlg("BuildResult")!;
            var d = new ScenarioBanksStore().GetData();
            Assert.Equal(["Bilan X"], d.ClinicalTreatments);
            Assert.Equal("ZOLA", d.LastNames[^1]);
            Dlg("Initialize", svc.CurrentScenarioBanksData);
            Assert.Equal("ZOLA", dialog.LastNames[^1].Text);
            Assert.Equal(["19801225"], d.BirthDates);
            Assert.Equal(["25/12/1980"], new LisSimulationService(new ResultCatalogManager()).CurrentScenarioBanksData!.BirthDates);
        }
        finally
        {
            File.Delete(ScenarioBanksStore.StoreFilePath);
        }
    }

    [AvaloniaFact]
    public void Result_generation_rules_saved_from_the_dialog_survive_a_new_storage()
    {
        var file = AppPaths.File("result-generation-rules.json");
        File.Delete(file);
        try
        {
            var storage = new ResultGenerationBankStorage();
            var rules = storage.LoadRules();
            Assert.True(rules.Single(r => r.TestCode == "HCG").Encoded);
            var glu = rules.Single(r => r.TestCode == "GLU");
            Assert.Equal((3.1, 7.0, 1, false), (glu.Min, glu.Max, glu.Decimals, glu.Encoded));

            var dlg = new ResultsGenerationBankDialog();
            dlg.LoadRules(rules, new Dictionary<string, string>());
            dlg.Rules.Remove(dlg.Rules.Single(r => r.TestCode == "HCG"));
            dlg.Rules.Add(new ResultGenerationRuleItem { TestCode = " ZN ", Min = 9, Max = 19 });
            dlg.Rules.Add(new ResultGenerationRuleItem { TestCode = " " });
            storage.Save(dlg.BuildRulesFromSelection());

            var back = new ResultGenerationBankStorage().LoadRules();
            Assert.DoesNotContain(back, r => r.TestCode == "HCG" || r.TestCode.Trim().Length == 0);
            Assert.Equal(19, back.Single(r => r.TestCode == "ZN").Max);
            File.WriteAllText(file, "{oops");
            Assert.Contains(new ResultGenerationBankStorage().LoadRules(), r => r.TestCode == "HCG");
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Scenario_banks_store_normalises_entries_and_weights()
    {
        try
        {
            var store = new ScenarioBanksStore();
            var d = store.GetData();
            d.Services = [" CARDIO ", "", "CARDIO", "cardio"];
            d.Prescribers = [];
            d.Tests = [new() { Code = " GLU ", ProportionPercent = double.NaN }, new() { Code = "K", ProportionPercent = 5e9 }, new() { Code = " " }];
            store.SaveData(d);
            var r = new ScenarioBanksStore().GetData();
            Assert.Equal(["CARDIO", "cardio"], r.Services);
            Assert.Contains("MARTIN^PAUL", r.Prescribers);
            Assert.Equal([("GLU", 0.0), ("K", 1_000_000.0)], r.Tests.Select(t => (t.Code, t.ProportionPercent)));

            d.Tests = [new() { Code = "NA", ProportionPercent = -3 }];
            store.SaveData(d);
            Assert.Equal(100, new ScenarioBanksStore().GetData().Tests.Single().ProportionPercent);
        }
        finally
        {
            File.Delete(ScenarioBanksStore.StoreFilePath);
        }
    }

    [Theory]
    [InlineData(LisProtocolSpecs.Hl7V251, "2.5.1", true)]
    [InlineData(LisProtocolSpecs.Hl7V251, "LIS2-A2", false)]
    [InlineData("ASTM 1394", "LIS2-A2", false)]
    public void Catalogue_support_check_refuses_unsupported_pairs(string protocol, string version, bool ok)
    {
        var ex = Record.Exception(() => LisProtocolSpecs.EnsureCatalogSupportOrThrow(protocol, version));
        if (ok) Assert.Null(ex);
        else Assert.IsType<NotSupportedException>(ex);
    }
}
