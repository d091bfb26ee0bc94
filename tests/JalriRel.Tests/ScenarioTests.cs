using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.ViewModels;
using JalriRel.Views;
using NorveRel.Paths;
using Xunit;

namespace JalriRel.Tests;

/// <summary>Scénarios LIS et Automate, dialogue avancé, recettes.</summary>
public class ScenarioTests
{
    static async Task WaitUntil(Func<bool> c, int s = 15)
    {
        for (var t = DateTime.Now.AddSeconds(s); !c() && DateTime.Now < t; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        Assert.True(c());
    }

    static async Task<SessionViewModel[]> Open(LabProtocol p, WorklistDeliveryMode m, bool peer = true)
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        ConnectionConfig C(ConnectionMode r, TcpConnectionMode k) => new() { Mode = r, TcpMode = k, Port = port, LabProtocol = p, WorklistDeliveryMode = m };
        await SessionWindowService.OpenAndConnectAsync(C(ConnectionMode.LIS, TcpConnectionMode.TcpAcceptHost));
        if (peer) await SessionWindowService.OpenAndConnectAsync(C(ConnectionMode.Automate, TcpConnectionMode.TcpConnect));
        var s = SessionWindowService.OpenSessionTabs.TakeLast(peer ? 2 : 1).Select(x => x.Session).ToArray();
        await WaitUntil(() => !peer || s.All(x => x.Scenarios.IsPeerConnected));
        return s;
    }

    static async Task CloseAll()
    {
        foreach (var t in SessionWindowService.OpenSessionTabs.ToList()) await SessionWindowService.CloseSessionAsync(t.Session);
    }

    static string[] Sids(IEnumerable<WorklistEntry> w) => [.. w.Select(e => e.SampleId).Distinct().Order()];

    [AvaloniaFact]
    public async Task Lis_batch_and_series_reach_the_automate_cards_gate_by_role()
    {
        var s = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.UnsolicitedOmlDownload);
        try
        {
            var (l, a) = (s[0].Scenarios, s[1].Scenarios);
            Assert.StartsWith("3 échantillon(s), SID 10001 à 10003, envoyés", l.ImmediateSummary);
            Assert.True(l.ShowBulkAutoSendHint);
            Assert.False(l.StartAutomateQueryOnlyCommand.CanExecute(null));
            Assert.False(a.StartImmediateBatchCommand.CanExecute(null) || a.StartNumberedSeriesCommand.CanExecute(null));
            Assert.True(a.OpenAdvancedAutomateDialogCommand.CanExecute(null));
            a.SelectCardCommand.Execute(ScenarioCardKind.AutomateQueryOnly);
            Assert.False(a.OpenAdvancedAutomateDialogCommand.CanExecute(null) || !a.StartAutomateQueryOnlyCommand.CanExecute(null));
            await l.StartImmediateBatchCommand.ExecuteAsync(null);
            string[] batch = ["10001", "10002", "10003"];
            Assert.Equal(batch, Sids(s[0].ServerWorklist));
            await WaitUntil(() => Sids(s[1].ServerWorklist).SequenceEqual(batch));
            (l.SeriesSampleIdPrefix, l.SeriesFirstTube, l.SeriesLastTube) = ("T", 4, 6);
            await l.StartNumberedSeriesCommand.ExecuteAsync(null);
            Assert.Equal([.. batch, "T4", "T5", "T6"], Sids(s[0].ServerWorklist));
            await WaitUntil(() => Sids(s[1].ServerWorklist).Length == 6);
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Timed_flow_pauses_resumes_and_stops_back_to_idle()
    {
        var s = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse, false);
        var v = s[0].Scenarios;
        try
        {
            (v.FlowDurationHours, v.FlowDurationMinutes, v.FlowUseFixedInterval, v.FlowIntervalMinutes) = (0, 5, true, 1);
            Assert.StartsWith("Flux de 0 h 5 min, un échantillon toutes les 1 min, mis en worklist", v.FlowSummary);
            v.StartTimedFlowCommand.Execute(null);
            await WaitUntil(() => s[0].ServerWorklist.Count > 0);
            Assert.True(v.IsScenarioBusy && v.ShowRealisticLisStopButton && v.ShowPauseScenarioButton && !v.StartImmediateBatchCommand.CanExecute(null));
            Assert.StartsWith("Running - Flux minuté : 1", v.ScenarioBusyDisplayText);
            v.PauseScenarioCommand.Execute(null);
            Assert.True(v.ShowResumeScenarioButton && !v.ShowPauseScenarioButton && !v.PauseScenarioCommand.CanExecute(null));
            Assert.StartsWith("Paused - Running", v.ScenarioBusyDisplayText);
            v.ResumeScenarioCommand.Execute(null);
            var raised = new HashSet<string?>();
            v.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            v.CancelRealisticLisSimulationCommand.Execute(null);
            await WaitUntil(() => !v.IsScenarioBusy);
            Assert.Superset(new HashSet<string?> { "ShowRealisticLisStopButton", "ShowPauseScenarioButton", "ShowResumeScenarioButton" }, raised);
            Assert.False(v.ShowRealisticLisStopButton || v.ShowPauseScenarioButton || v.ShowResumeScenarioButton);
            Assert.True(v.ScenarioBusyDisplayText == "" && v.ShowCompletionBanner && v.StartImmediateBatchCommand.CanExecute(null));
            Assert.StartsWith("Flux minuté arrêté", v.ScenarioCompletionMessage);
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Automate_results_stop_at_max_and_reach_the_lis()
    {
        var s = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse);
        try
        {
            await s[0].Scenarios.StartImmediateBatchCommand.ExecuteAsync(null);
            var a = s[1].Scenarios;
            a.AutomateMaxResults = 2;
            var run = a.StartAutomateResultsCommand.ExecuteAsync(null);
            await WaitUntil(() => run.IsCompleted, 30);
            await WaitUntil(() => s[0].Results.Select(r => r.SampleId).Distinct().Count() == 2);
            Assert.Contains("terminé", a.ScenarioCompletionMessage);
            Assert.All(s[1].Results, r => Assert.Contains(s[0].Results, x => x.SampleId == r.SampleId && x.Value == r.Value));
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Astm_query_only_and_create_and_respond()
    {
        var s = await Open(LabProtocol.AstmE1381Lis01A2, WorklistDeliveryMode.QueryResponse);
        try
        {
            s[0].Scenarios.ImmediateSampleCount = 2;
            await s[0].Scenarios.StartImmediateBatchCommand.ExecuteAsync(null);
            var a = s[1].Scenarios;
            a.SelectedCard = ScenarioCardKind.AutomateQueryOnly;
            await a.StartAutomateQueryOnlyCommand.ExecuteAsync(null);
            Assert.Matches(@"Reçu : 10001 \(.+\) ; 10002", a.ScenarioCompletionMessage);
            a.AutomateCreateSampleCount = 2;
            await a.StartAutomateCreateAndRespondCommand.ExecuteAsync(null);
            await WaitUntil(() => s[0].Results.Select(r => r.SampleId).Where(x => x.StartsWith('A')).Distinct().Count() == 2);
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public void Automate_dialog_previews_and_validates_the_sid_pattern()
    {
        var vm = new AutomateRandomResultsScenarioDialogViewModel { SampleIdPrefix = " S ", SampleIdSuffix = "X", SidNumberPadWidth = 4, FirstSampleNumber = 7, SidNumericIncrement = 2 };
        vm.UseSidPatternWorklistQuery = true;
        Assert.Equal("Ex. S0007X, S0009X, …", vm.SidPreviewExample);
        var dlg = new AutomateRandomResultsScenarioDialog { DataContext = vm };
        dlg.Show();
        vm.SidNumericIncrement = 0;
        vm.ConfirmCommand.Execute(dlg);
        Assert.True(vm.HasValidationMessage && vm.ConfirmedOptions is null && dlg.IsVisible);
        (vm.SidNumericIncrement, vm.SidNumberPadWidth, vm.MaxConcurrentSends) = (3, 40, 0);
        vm.ConfirmCommand.Execute(dlg);
        var o = vm.ConfirmedOptions!;
        Assert.Equal((false, 32, 1, "S"), (dlg.IsVisible, o.SidNumberPadWidth, o.MaxConcurrentSends, o.SampleIdPrefix));
    }

    [AvaloniaFact]
    public async Task Recipe_is_saved_kept_loaded_and_deleted()
    {
        var s = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse, false);
        try
        {
            var v = s[0].Scenarios;
            var b = new ScenariosViewModel(s[0]);
            v.SaveRecipeCommand.Execute(null);
            Assert.Empty(v.Recipes);
            (v.SeriesSampleIdPrefix, v.SeriesLastTube, v.FlowUseFixedInterval, v.NewRecipeName) = ("Q", 7, true, " Matin ");
            v.SaveRecipeCommand.Execute(null);
            b.NewRecipeName = "Soir";
            b.SaveRecipeCommand.Execute(null);
            Assert.Equal(["Matin", "Soir"], b.Recipes.Select(r => r.Name));
            Assert.Equal(15m, b.SeriesLastTube);
            b.SelectedRecipe = b.Recipes.Single(r => r.Name == "Matin");
            b.LoadRecipeCommand.Execute(null);
            Assert.Equal(("Q", 7m, true), (b.SeriesSampleIdPrefix, b.SeriesLastTube, b.FlowUseFixedInterval));
            Assert.StartsWith("Tubes Q1 à Q7 (7 échantillon(s))", b.SeriesSummary);
            await b.DeleteRecipeCommand.ExecuteAsync(null);
            v.SelectedRecipe = v.Recipes.Single(r => r.Name == "Matin");
            await v.DeleteRecipeCommand.ExecuteAsync(null);
            Assert.Equal(["Soir"], v.Recipes.Select(r => r.Name));
            Assert.Equal(["Soir"], new ScenariosViewModel(s[0]).Recipes.Select(r => r.Name));
        }
        finally
        {
            File.Delete(AppPaths.File("scenario-recipes.json"));
            await CloseAll();
        }
    }
}
