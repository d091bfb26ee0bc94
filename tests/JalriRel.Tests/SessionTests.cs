using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalriRel.Hl7;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.ViewModels;
using JalriRel.Views;
using Xunit;

namespace JalriRel.Tests;

/// <summary>Configuration, sessions LIS et Automate, pairs simulés, détail d'un prélèvement.</summary>
public class SessionTests
{
    /// <summary>
    /// Polls every 20 ms for up to 10 seconds, running queued UI-thread jobs each round so
    /// dispatcher continuations advance under the headless platform; the final assert turns a
    /// timeout into a test failure.
    /// </summary>
    static async Task WaitUntil(Func<bool> c)
    {
        for (var t = DateTime.Now.AddSeconds(10); !c() && DateTime.Now < t; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        Assert.True(c());
    }

    static async Task<(SessionViewModel L, SessionViewModel A)> Open(LabProtocol p, WorklistDeliveryMode m)
    {
        // Binding to port 0 lets the OS pick a free port, which is released at once so the LIS
        // session can listen on it.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        await SessionWindowService.OpenAndConnectAsync(new ConnectionConfig { Port = port, LabProtocol = p, WorklistDeliveryMode = m });
        // The Automate side connects as a TCP client to the same port, so it is opened after the
        // LIS session.
        await SessionWindowService.OpenAndConnectAsync(new ConnectionConfig
            { Mode = ConnectionMode.Automate, TcpMode = TcpConnectionMode.TcpConnect, Port = port, LabProtocol = p, WorklistDeliveryMode = m });
        var tabs = SessionWindowService.OpenSessionTabs;
        // Relies on tabs being appended in opening order: the last two are this LIS and this
        // Automate.
        var (l, a) = (tabs[^2].Session, tabs[^1].Session);
        await WaitUntil(() => l.IsConnected && a.IsConnected);
        return (l, a);
    }

    static async Task CloseAll()
    {
        // Iterates over a copy because closing a session removes its tab from OpenSessionTabs.
        foreach (var t in SessionWindowService.OpenSessionTabs.ToList()) await SessionWindowService.CloseSessionAsync(t.Session);
    }

    /// <summary>
    /// All entries share sample S1 and one patient, so they fall into a single worklist group;
    /// W("1", "GLU") gives order S1-1.
    /// </summary>
    static WorklistEntry W(string n, string code) =>
        new() { OrderId = "S1-" + n, SampleId = "S1", PatientId = "P1", PatientLastName = "DUPONT", PatientFirstName = "Jean", TestCode = code };

    [AvaloniaFact]
    public void Config_needs_licence_and_keeps_chosen_fields()
    {
        var home = new HomeWindowViewModel();
        var c = home.ConfigVm;
        // With no licence, connecting stays disabled and the banner shows.
        Assert.False(c.ConnectCommand.CanExecute(null));
        Assert.True(c.ShowLicenseBanner);
        Assert.False(c.IsHostEditable);
        // Each index picks a non-default entry; the tuple below shows what each maps to, e.g.
        // Roles[1] is Automate and Deliveries[2] is UnsolicitedOmlDownload.
        c.SelectedRole = c.Roles[1];
        c.SelectedTcpMode = c.TcpModes[1];
        c.Config.Host = "10.0.0.5";
        c.Config.Port = 6001;
        c.SelectedProtocol = c.Protocols[1];
        c.SelectedDelivery = c.Deliveries[2];
        c.SelectedRcpPriority = c.RcpPriorities[1];
        c.SelectedRcpModality = c.RcpModalities[2];
        c.SelectedAstmTestIdFormat = c.AstmTestIdFormats[1];
        // The host only becomes editable once the TCP mode is TcpConnect.
        Assert.True(c.IsHostEditable && c.IsAstm);
        var s = c.Config.Clone();
        Assert.Equal((ConnectionMode.Automate, TcpConnectionMode.TcpConnect, "10.0.0.5", 6001, LabProtocol.AstmE1381Lis01A2,
                WorklistDeliveryMode.UnsolicitedOmlDownload, "D", "B", AstmTestIdFormat.PlainCode),
            (s.Mode, s.TcpMode, s.Host, s.Port, s.LabProtocol, s.WorklistDeliveryMode, s.RcpPriority, s.RcpResponseModality, s.AstmTestIdFormat));
        c.OpenLicenseCommand.Execute(null);
        Assert.True(home.IsLicenseSection);
        home.Dispose();
    }

    [AvaloniaFact]
    public async Task Two_sessions_open_tabs_record_exchanges_and_close()
    {
        var home = new HomeWindowViewModel();
        try
        {
            var (l, a) = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse);
            Assert.Equal(2, SessionWindowService.OpenSessionCount);
            await a.QueryWorklistAsync(null, default);
            // Each side logs two exchanges, the query and its response; the worklist is empty,
            // hence "0 analyse".
            await WaitUntil(() => l.Exchanges.Count == 2 && a.Exchanges.Count == 2);
            Assert.True(a.Exchanges[0].IsSent && a.Exchanges[1].Summary.StartsWith("0 analyse"));
            Assert.Equal(Loc.F("Home.Footer.OpenSessions", 2), home.SessionsFooterLabel);
            await a.DisconnectCommand.ExecuteAsync(null);
            // Disconnecting closes that session's tab, and the LIS then sees its peer drop.
            Assert.Equal(1, SessionWindowService.OpenSessionCount);
            await WaitUntil(() => !l.IsConnected);
            await l.DisconnectCommand.ExecuteAsync(null);
            await WaitUntil(() => home.SessionsFooterLabel == Loc.T("Home.Footer.NoSessions"));
        }
        finally { await CloseAll(); home.Dispose(); }
    }

    [AvaloniaTheory]
    [InlineData(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse)]
    [InlineData(LabProtocol.AstmE1381Lis01A2, WorklistDeliveryMode.QueryResponse)]
    [InlineData(LabProtocol.Hl7V251, WorklistDeliveryMode.UnsolicitedOmlUpload)]
    [InlineData(LabProtocol.AstmE1381Lis01A2, WorklistDeliveryMode.UnsolicitedOmlUpload)]
    public async Task Orders_reach_automate_and_results_reach_lis(LabProtocol p, WorklistDeliveryMode m)
    {
        try
        {
            var (l, a) = await Open(p, m);
            await l.PublishLisOrdersAsync([W("1", "GLU"), W("2", "NA")], default);
            // In query mode the Automate must ask; in upload mode the LIS pushes the orders
            // unsolicited.
            if (m == WorklistDeliveryMode.QueryResponse)
                Assert.Equal(2, (await a.QueryWorklistAsync(null, default)).Count);
            await WaitUntil(() => a.ServerWorklist.Count == 2);
            var o = a.ServerWorklist[0];
            Assert.Equal(("S1", "DUPONT", "GLU", "SC"), (o.SampleId, o.PatientLastName, o.TestCode, l.ServerWorklist[0].Status));
            // Setting the QC fields makes the result count as quality control.
            await a.SendResultsAsync([new ReceivedResult { SampleId = "S1", OrderId = o.OrderId, TestCode = "GLU", Value = "7.2",
                ReferenceRange = "3.9-6.1", AbnormalFlag = "H", QcLot = "L42", QcLevel = "2", QcAnnotation = "5-9" }], default);
            await WaitUntil(() => l.Results.Count == 1);
            var r = l.Results[0];
            // The expected description comes from the HL7 table 0078 store rather than a
            // hard-coded string.
            var h = new Hl70078FlagsStore().GetDefinitions().First(d => d.Value == "H").Description;
            Assert.Equal(("7.2", "H", h, true, "L42", "2", "5-9"),
                (r.Value, r.AbnormalFlag, r.AbnormalFlagDescription, r.IsQualityControl, r.QcLot, r.QcLevel, r.QcAnnotation));
            // Only the GLU order becomes CM; NA still waits for a result.
            Assert.Equal(["CM", "SC"], l.ServerWorklist.Select(e => e.Status));
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Group_detail_adds_test_and_sends_oml()
    {
        try
        {
            var (l, a) = await Open(LabProtocol.Hl7V251, WorklistDeliveryMode.QueryResponse);
            await l.PublishLisOrdersAsync([W("1", "GLU"), W("2", "NA")], default);
            var d = new WorklistGroupDetailViewModel(l.WorklistGroups[0], [], true, l);
            d.StartEditCommand.Execute(null);
            d.AddTestCommand.Execute(null);
            // The group holds GLU and NA, so one added test gives 3 rows.
            Assert.Equal(("DUPONT Jean", 3), (d.PatientFullName, d.EditableRows.Count));
            d.EditableRows[2].TestCode = "K";
            await d.TerminateAndSendOmlCommand.ExecuteAsync(null);
            // Sending the OML marks every LIS entry SC, including the new K test.
            Assert.All(l.ServerWorklist, e => Assert.Equal("SC", e.Status));
            Assert.False(d.IsEditingMode);
            await WaitUntil(() => a.ServerWorklist.Count == 3 && a.ServerWorklist.Any(e => e.TestCode == "K"));
            // No OrderId is given; the GLU entry still completes.
            await a.SendResultsAsync([new ReceivedResult { SampleId = "S1", TestCode = "GLU", Value = "5" }], default);
            await WaitUntil(() => l.ServerWorklist[0].Status == "CM");
            d.StartEditCommand.Execute(null);
            d.EditableFirst!.Service = "URG";
            await d.TerminateAndSendOmlCommand.ExecuteAsync(null);
            // Re-sending after a result keeps GLU at CM while the other two go back to SC.
            Assert.Equal(["CM", "SC", "SC"], l.ServerWorklist.Select(e => e.Status));
            await WaitUntil(() => a.ServerWorklist.All(e => e.Service == "URG"));
            Assert.Equal("CM", a.ServerWorklist.Single(e => e.TestCode == "GLU").Status);
            d.DetachFromSession();
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Astm_manual_templates_filled_as_labelled_are_filed_by_the_peer()
    {
        // Keys are the template placeholders, replaced as plain text; those a template lacks are
        // ignored.
        var values = new Dictionary<string, string>
        {
            ["<P-4 Patient ID>"] = "P9", ["<P-6 Nom>"] = "MARTIN", ["<P-6 Prénom>"] = "Anne", ["<P-8 Date naissance YYYYMMDD>"] = "19800101",
            ["<P-9 Sexe>"] = "F", ["<O-3 Sample ID / SID>"] = "M1", ["<O-5 Code test>"] = "CRE", ["<O-5 Libellé test>"] = "Creatinine",
            ["<R-4 Valeur>"] = "130", ["<R-5 Unité>"] = "µmol/L", ["<R-7 Flag>"] = "H"
        };
        async Task Send(SessionViewModel s, string code)
        {
            s.Connection.CurrentConfig!.TimeoutMs = 300;
            s.Manual.Activate();
            s.Manual.SelectedTemplate = s.Manual.Templates.Single(t => t.Code == code);
            s.Manual.FrameToSend = values.Aggregate(s.Manual.FrameToSend, (f, v) => f.Replace(v.Key, v.Value));
            await s.Manual.SendManualFrameCommand.ExecuteAsync(null);
            s.Manual.Deactivate();
        }
        try
        {
            var (l, a) = await Open(LabProtocol.AstmE1381Lis01A2, WorklistDeliveryMode.QueryResponse);
            await Send(l, "HPOL");
            await WaitUntil(() => a.ServerWorklist.Count == 1);
            var o = a.ServerWorklist[0];
            // No maiden-name placeholder is filled, so that field arrives empty.
            Assert.Equal(("M1", "CRE", "Creatinine", "P9", "MARTIN", "Anne", "", "19800101", "F"),
                (o.SampleId, o.TestCode, o.TestName, o.PatientId, o.PatientLastName, o.PatientFirstName, o.PatientMaidenName, o.PatientDob, o.PatientSex));
            await Send(a, "HPRML");
            await WaitUntil(() => l.Results.Count == 1);
            var r = l.Results[0];
            Assert.Equal(("M1", "CRE", "P9", "130", "µmol/L", "H"), (r.SampleId, r.TestCode, r.PatientId, r.Value, r.Unit, r.AbnormalFlag));
        }
        finally { await CloseAll(); }
    }

    [AvaloniaFact]
    public void Log_console_stays_dark_under_the_pointer_and_with_the_focus()
    {
        var w = new Window { Width = 600, Height = 400, Content = new LogsView { DataContext = new LogsViewModel() } };
        w.Show();
        var box = w.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "ConsoleBox");
        var border = box.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PART_BorderElement");
        w.MouseMove(box.TranslatePoint(new Point(20, 20), w)!.Value);
        box.Focus();
        // Runs pending jobs so pointer-over and focus styles are applied before the check.
        Dispatcher.UIThread.RunJobs();
        Assert.True(box.IsPointerOver && box.IsFocused);
        Assert.Equal(Color.Parse("#111827"), ((ISolidColorBrush)border.Background!).Color);
        w.Close();
    }

    [Fact]
    public void Hl7_summaries()
    {
        // Builds an MSH with control ID C9 and version 2.5.1; segments are separated by \r.
        static string S(string type, string body) => Hl7Parser.Parse($"MSH|^~\\&|A|F|||||{type}|C9|P|2.5.1\r{body}").Summary();
        Assert.Equal("Requête worklist — SID S9", S("QBP^Q11", "QPD|WOS|QT1|S9"));
        // With QPD-3 empty, the summary falls back to the query tag.
        Assert.Equal("Requête worklist — QueryTag: QT1", S("QBP^Q11", "QPD|WOS|QT1|"));
        Assert.Equal("2 analyse(s) — SID S9 — DUPONT Jean",
            S("RSP^K11", "MSA|AA|C1\rQAK|QT1|OK|WOS|2\rPID|1||P1||DUPONT^Jean\rSPM|1|S9\rOBR|1|O1||GLU^Glu\rOBR|2|O2||NA"));
        Assert.Equal("DUPONT Jean — S9 — 1 test(s) : GLU^Glu", S("OML^O33", "PID|1||P1||DUPONT^Jean\rSPM|1|S9\rOBR|1|O1||GLU^Glu"));
        Assert.Equal("SP S9 — Glu — Glu=7.2 mmol/L", S("OUL^R22", "SPM|1|S9\rOBR|1|O1||GLU^Glu\rOBX|1|NM|GLU^Glu||7.2|mmol/L"));
        Assert.Equal("ACK AE — Erreur", S("ACK", "MSA|AE|C1|Erreur"));
        // An unhandled message type is summarised as its type plus control ID.
        Assert.Equal("ADT^A01 [C9]", S("ADT^A01", "PID|1"));
    }

    [Theory]
    [InlineData("4.0", "3.5-5.0", "L", "#059669", "#2563EB")]
    [InlineData("5.1", "3.5-5.0", "N", "#DC2626", "#DC2626")]
    [InlineData("5", "10-2", "N", "#059669", "#10B981")]
    [InlineData("4,2", "3,5-5,0", "N", "#059669", "#10B981")]
    [InlineData("<0.5", "3.5-5.0", "L", "#2563EB", "#2563EB")]
    [InlineData("4", "<5", "A", "#D97706", "#D97706")]
    public void Result_colours(string v, string range, string flag, string color, string badge)
    {
        var r = new ReceivedResult { Value = v, ReferenceRange = range, AbnormalFlag = flag };
        Assert.Equal((color, badge), (r.AbnColor, r.AbnBadgeColor));
    }

    [Fact]
    public void Empty_group_and_multiline_log()
    {
        var g = new WorklistGroup("S1", []);
        // An empty group falls back to BLD specimen and routine priority in grey.
        Assert.Equal(("", "", "BLD", "R", "Routine", "#6B7280", 0, ""),
            (g.PatientId, g.PatientFullName, g.SpecimenType, g.Priority, g.PriorityLabel, g.PriorityColor, g.TestCount, g.TestsSummary));
        var e = new LogEntry { Timestamp = new DateTime(2024, 1, 1, 8, 9, 10, 11), Level = LogLevel.Warning, Message = "a\nb" };
        // Continuation lines are indented 22 spaces, the width of "[08:09:10.011] [WARN] ".
        Assert.Equal("[08:09:10.011] [WARN] a\n" + new string(' ', 22) + "b", e.FormattedLine);
    }
}
