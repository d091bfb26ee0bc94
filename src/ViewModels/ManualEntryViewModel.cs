/*
 * View model for a manual test tab that fills an editable frame from one of three HL7 or three
 * ASTM templates and sends it through ConnectionManager. The templates are built from the current
 * connection config. Activate must run before use: it subscribes to FrameReceived, rebuilds the
 * template list for the configured protocol, regenerates the frame and refreshes the
 * protocol-dependent texts. Deactivate removes the subscription. The _isApplyingTemplate flag
 * connects template application to the FrameToSend change hook. Sending turns line breaks into CR,
 * bounds the wait with the config timeout, and reports a response, no response or a timeout.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.Services.Astm;

namespace JalriRel.ViewModels;

/// <summary>Onglet de test manuel : templates HL7 LAB-27/28/29 et ASTM.</summary>
public partial class ManualEntryViewModel : ViewModelBase
{
    private readonly ConnectionManager _manager;
    /// <summary>
    /// Set only while ApplySelectedTemplate writes FrameToSend, so OnFrameToSendChanged can tell
    /// generated text from user edits.
    /// </summary>
    private bool _isApplyingTemplate = false;

    /// <summary>
    /// Read from the current config on each access, and a null config counts as HL7. Bindings only
    /// learn of a change through NotifyProtocolUiChanged.
    /// </summary>
    public bool IsAstmProtocol => _manager.CurrentConfig?.LabProtocol == LabProtocol.AstmE1381Lis01A2;

    public string TitleText => Loc.T(IsAstmProtocol ? "Manual.TitleAstm" : "Manual.TitleHl7");
    public string LastReceivedLabel => Loc.T(IsAstmProtocol ? "Manual.LastReceivedAstm" : "Manual.LastReceivedHl7");
    public string PlaceholderHintText => Loc.T(IsAstmProtocol ? "Manual.HintAstm" : "Manual.HintHl7");

    [ObservableProperty]
    private ManualTemplateOption _selectedTemplate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendManualFrameCommand))]
    private string _frameToSend = string.Empty;

    [ObservableProperty]
    private string _lastReceivedFrame = string.Empty;

    [ObservableProperty]
    private string _statusText = Loc.T("Manual.Status.SelectTemplate");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendManualFrameCommand))]
    private bool _isSending;

    public ObservableCollection<ManualTemplateOption> Templates { get; } = new();

    public ManualEntryViewModel(ConnectionManager manager)
    {
        _manager = manager;
    }

    public void Activate()
    {
        // Each call adds one handler, so Activate and Deactivate must be called in pairs or
        // received frames are handled more than once.
        _manager.FrameReceived += OnFrameReceived;
        RefreshTemplatesForProtocol();
        // Rafraîchir l'affichage du trame avec la config MSH à jour
        ApplySelectedTemplate();
        NotifyProtocolUiChanged();
    }

    public void Deactivate()
    {
        _manager.FrameReceived -= OnFrameReceived;
    }

    private void RefreshTemplatesForProtocol()
    {
        Templates.Clear();
        if (IsAstmProtocol)
        {
            Templates.Add(new ManualTemplateOption("HQL", "Manual.Template.Hql"));
            Templates.Add(new ManualTemplateOption("HPOL", "Manual.Template.Hpol"));
            Templates.Add(new ManualTemplateOption("HPRML", "Manual.Template.Hprml"));
        }
        else
        {
            Templates.Add(new ManualTemplateOption("LAB-27", "Manual.Template.Lab27"));
            Templates.Add(new ManualTemplateOption("LAB-28", "Manual.Template.Lab28"));
            Templates.Add(new ManualTemplateOption("LAB-29", "Manual.Template.Lab29"));
        }
        // The new option differs from the previous selection, so this assignment runs
        // OnSelectedTemplateChanged and fills FrameToSend with the first template.
        SelectedTemplate = Templates[0];
    }

    partial void OnSelectedTemplateChanged(ManualTemplateOption value)
    {
        // A null selection leaves the current frame text as it is.
        if (value != null)
            ApplySelectedTemplate();
    }

    partial void OnFrameToSendChanged(string value)
    {
        if (!_isApplyingTemplate)
            StatusText = Loc.T("Manual.Status.Modified");
    }

    private void ApplySelectedTemplate()
    {
        // With no config the templates cannot read their fields, so FrameToSend keeps its text.
        if (SelectedTemplate == null || _manager.CurrentConfig == null)
            return;

        _isApplyingTemplate = true;
        // Any code not listed falls back to the LAB-27 query template.
        FrameToSend = SelectedTemplate.Code switch
        {
            "LAB-28" => BuildLab28Template(),
            "LAB-29" => BuildLab29Template(),
            "HPOL" => BuildHpolTemplate(),
            "HPRML" => BuildHprmlTemplate(),
            "HQL" => BuildHqlTemplate(),
            _ => BuildLab27Template(),
        };
        _isApplyingTemplate = false;
    }

    [RelayCommand(CanExecute = nameof(CanSendManualFrame))]
    private async Task SendManualFrameAsync()
    {
        if (_manager.CurrentConfig == null)
            return;

        IsSending = true;
        StatusText = Loc.T("Manual.Status.Sending");
        try
        {
            // The token cancels after TimeoutMs milliseconds; for example, 5000 gives five
            // seconds. The resulting OperationCanceledException is reported as a protocol-specific
            // timeout below.
            using var cts = new CancellationTokenSource(_manager.CurrentConfig.TimeoutMs);
            // Both normalizers do the same work: CRLF and LF become CR and trailing CRs are
            // dropped, so "A\r\nB\n" is sent as "A\rB".
            var normalized = IsAstmProtocol ? NormalizeAstm(FrameToSend) : NormalizeHl7(FrameToSend);
            var response = await _manager.SendRequestAsync(normalized, cts.Token);
            LastReceivedFrame = response ?? string.Empty;
            // A null response clears the last received frame and shows the no-response status.
            StatusText = response is null ? Loc.T("Manual.Status.NoResponse") : Loc.T("Manual.Status.Response");
        }
        catch (OperationCanceledException)
        {
            StatusText = Loc.T(IsAstmProtocol ? "Manual.Status.TimeoutAstm" : "Manual.Status.TimeoutHl7");
        }
        finally
        {
            // Runs for every outcome, so the send command is enabled again; exceptions other than
            // cancellation still propagate.
            IsSending = false;
        }
    }

    private bool CanSendManualFrame()
    {
        // Re-queried only when FrameToSend or IsSending change, as declared by their attributes.
        return !IsSending && !string.IsNullOrWhiteSpace(FrameToSend) && _manager.IsActive;
    }

    private void OnFrameReceived(object? sender, (string Frame, int ByteCount) frame)
    {
        // The event may be raised off the UI thread, so the update is posted to the dispatcher. It
        // can overwrite the reply shown by SendManualFrameAsync, and ByteCount is ignored.
        Dispatcher.UIThread.Post(() => { LastReceivedFrame = frame.Frame; });
    }

    private string BuildHqlTemplate()
    {
        var cfg = _manager.CurrentConfig;
        var declaredSenderId = SenderIdentity().DeclaredId;
        // A non-blank AstmSenderId is trimmed and takes priority; otherwise the id from
        // SenderIdentity is used.
        var senderId = string.IsNullOrWhiteSpace(cfg?.AstmSenderId)
            ? declaredSenderId
            : cfg.AstmSenderId.Trim();
        var overrideCode = cfg?.AstmWorklistQueryTestCode?.Trim();
        var overrideName = cfg?.AstmWorklistQueryTestName?.Trim();

        // Blank test overrides become null. The fallback values apply only when cfg is null, which
        // ApplySelectedTemplate already excludes.
        return AstmRecordBuilder.BuildWorklistQueryBySampleTemplate(
            senderId,
            "<O-3 Sample ID / SID>",
            cfg?.AstmHeaderVersion ?? "LIS2-A2",
            string.IsNullOrWhiteSpace(overrideCode) ? null : overrideCode,
            string.IsNullOrWhiteSpace(overrideName) ? null : overrideName,
            cfg?.AstmIncludeRackPositionInSpecimenId ?? false,
            cfg?.AstmUseQueryRecord ?? true);
    }

    private string BuildHpolTemplate()
    {
        var (senderParty, senderName) = SenderIdentity();
        var timestamp = AstmTimestamp();
        // Header, patient, order and terminator records. The angle-bracket placeholders are for
        // the user to replace before sending.
        var frames = new[]
        {
            $"H|1|\\^&|{senderParty}|{senderName}|||||P|1|{timestamp}",
            "P|1||<P-4 Patient ID>||<P-6 Nom>^<P-6 Prénom>||<P-8 Date naissance YYYYMMDD>|<P-9 Sexe>",
            "O|1|<O-3 Sample ID / SID>^^||^^^^<O-5 Code test>^<O-5 Libellé test>|||" + timestamp + "||||N",
            "L|1|N"
        };
        return string.Join((char)AstmConstants.CR, frames);
    }

    private string BuildHprmlTemplate()
    {
        var (senderParty, senderName) = SenderIdentity();
        var timestamp = AstmTimestamp();
        // Same records as HPOL, plus a result record with status F between the order record and
        // the terminator.
        var frames = new[]
        {
            $"H|1|\\^&|{senderParty}|{senderName}|||||P|1|{timestamp}",
            "P|1||<P-4 Patient ID>||<P-6 Nom>^<P-6 Prénom>||<P-8 Date naissance YYYYMMDD>|<P-9 Sexe>",
            "O|1|<O-3 Sample ID / SID>^^||^^^^<O-5 Code test>^<O-5 Libellé test>|||" + timestamp + "||||N",
            "R|1|^^^^<O-5 Code test>^<O-5 Libellé test>|<R-4 Valeur>|<R-5 Unité>||<R-7 Flag>||F|||||<R-14 Instrument>",
            "L|1|N"
        };
        return string.Join((char)AstmConstants.CR, frames);
    }

    private string BuildLab27Template()
    {
        var cfg = _manager.CurrentConfig;
        var controlId = ControlId();
        // QT followed by the 17-digit control id, so each generated query gets its own tag.
        var queryTag = "QT" + controlId;
        // MSH, QPD and RCP segments, with the RCP priority and response modality taken from the
        // HL7 engine.
        return string.Join((char)AstmConstants.CR,
            Msh("QBP^Q11^QBP_Q11", controlId, PeerRecvApp(cfg), PeerRecvFac(cfg), "LAB-27^IHE"),
            $"QPD|WOS^Work Order Step^IHELAW|{queryTag}|<QPD-3 Sample ID / SID>",
            $"RCP|{_manager.Hl7Engine.RcpPriority}|50^RD|{_manager.Hl7Engine.RcpResponseModality}");
    }

    private string BuildLab28Template()
    {
        var cfg = _manager.CurrentConfig;
        var controlId = ControlId();
        var sampleId = "<SPM-2/SAC-3 Sample ID / SID>";
        // Order message with segments in the order MSH, PID, PV1, SPM, SAC, ORC, TQ1, OBR. The
        // same sample placeholder appears in both SPM and SAC.
        return string.Join((char)AstmConstants.CR,
            Msh("OML^O33^OML_O33", controlId, PeerRecvApp(cfg), PeerRecvFac(cfg), _manager.Hl7Engine.OmlMessageProfileIdentifier),
            $"PID|1||<PID-3 Patient ID>||<PID-5.1 Nom>^<PID-5.2 Prénom>^^^^^L||<PID-7 Date naissance YYYYMMDD>|<PID-8 Sexe>",
            $"PV1|1|N|||||<PV1-7 Prescripteur>",
            $"SPM|1|{sampleId}&\"\"||PLAS^Plasma^HL70487|||||||P^Patient Specimen^HL70369",
            $"SAC|||{sampleId}||||<SAC-7 Date prélèvement YYYYMMDDHHMMSS+ZZZZ>",
            $"ORC|NW||||||||<ORC-9 Date ordre YYYYMMDDHHMMSS>",
            "TQ1|1||||||||R^Routine^HL70485",
            "OBR|1|<OBR-2 Order ID>||<OBR-4.1 Code test>^<OBR-4.2 Libellé test>^L|||<OBR-7 Date analyse YYYYMMDDHHMMSS>|||||||||<OBR-16 Prescripteur>");
    }

    private string BuildLab29Template()
    {
        var cfg = _manager.CurrentConfig;
        var controlId = ControlId();
        var sampleId = "<SPM-2/SAC-3 Sample ID / SID>";
        var timestamp = Timestamp();
        // Result message with segments in the order MSH, SPM, SAC, OBR, ORC, TQ1, OBX. The OBX
        // observation time is the same offset timestamp as the MSH.
        return string.Join((char)AstmConstants.CR,
            Msh("OUL^R22^OUL_R22", controlId, PeerRecvApp(cfg), PeerRecvFac(cfg), "LAB-29^IHE"),
            $"SPM|1|{sampleId}&\"\"||<SPM-4 Type échantillon>|||||||P^Patient Specimen^HL70369",
            $"SAC|||{sampleId}",
            "OBR|1|<OBR-2 Order ID>||<OBR-4.1 Code test>^<OBR-4.2 Libellé test>^L",
            "ORC|SC||||CM",
            "TQ1|1||||||||R^Routine^HL70485",
            $"OBX|1|NM|<OBX-3.1 Code test>^<OBX-3.2 Libellé test>^L^S_OTHER^Principal^IHELAW|1|<OBX-5 Résultat>|<OBX-6 Unité>^<OBX-6 Libellé unité>^UCUM|<OBX-7 plage ex. 3-5>|<OBX-8 Flag>|||F||||||||{timestamp}||||||||||RSLT");
    }

    private (string DeclaredId, string DeclaredName) SenderIdentity()
    {
        var cfg = _manager.CurrentConfig;
        var engine = _manager.ProtocolEngine;
        // Each value uses the trimmed config text when it is non-blank, else the ProtocolEngine
        // name. By contrast, Msh always uses Hl7Engine names.
        var declaredId = string.IsNullOrWhiteSpace(cfg?.SendingApplication)
            ? engine.AppName
            : cfg.SendingApplication.Trim();
        var declaredName = string.IsNullOrWhiteSpace(cfg?.SendingFacility)
            ? engine.AppFacility
            : cfg.SendingFacility.Trim();
        return (declaredId, declaredName);
    }

    private string Msh(string messageType, string controlId, string recvApp, string recvFac, string profileIdentifier)
    {
        var engine = _manager.Hl7Engine;
        // Builds a version 2.5.1 header with processing P, accept acknowledgment NE and
        // application acknowledgment AL. It also uses the engine character set, the offset
        // timestamp and the given profile as the last field.
        return $"MSH|^~\\&|{engine.AppName}|{engine.AppFacility}|{recvApp}|{recvFac}|{Timestamp()}||{messageType}|{controlId}|P|2.5.1|||NE|AL||{engine.CharacterSet}|||{profileIdentifier}";
    }

    private static string NormalizeHl7(string raw)
    {
        return raw.Replace("\r\n", "\n").Replace('\n', '\r').TrimEnd('\r');
    }

    private static string NormalizeAstm(string raw)
    {
        return raw.Replace("\r\n", "\n").Replace('\n', '\r').TrimEnd('\r');
    }

    /// <summary>
    /// Local time to the millisecond gives 17 digits. Two calls in the same millisecond return the
    /// same id.
    /// </summary>
    private static string ControlId() => $"{DateTime.Now:yyyyMMddHHmmssfff}";

    /// <summary>
    /// Local time to the second without an offset gives 14 digits.
    /// </summary>
    private static string AstmTimestamp() => DateTime.Now.ToString("yyyyMMddHHmmss");

    private static string PeerRecvApp(ConnectionConfig cfg)
    {
        // cfg must not be null; callers are reached only after the config check in
        // ApplySelectedTemplate. A blank name falls back to the fixed default.
        return !string.IsNullOrWhiteSpace(cfg.ReceivingApplication) 
            ? cfg.ReceivingApplication.Trim() 
            : "ANALYSER";
    }

    private static string PeerRecvFac(ConnectionConfig cfg)
    {
        return !string.IsNullOrWhiteSpace(cfg.ReceivingFacility) 
            ? cfg.ReceivingFacility.Trim() 
            : "HOP";
    }

    private static string Timestamp()
    {
        // The zzz specifier writes an offset such as "+01:00". Removing the colon yields a
        // 14-digit time followed by "+0100".
        var raw = DateTime.Now.ToString("yyyyMMddHHmmsszzz");
        return raw.Replace(":", "");
    }

    private void NotifyProtocolUiChanged()
    {
        OnPropertyChanged(nameof(IsAstmProtocol));
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(LastReceivedLabel));
        OnPropertyChanged(nameof(PlaceholderHintText));
    }

    protected override void OnCultureChanged()
    {
        // Any earlier status is replaced by the select-template prompt in the new language.
        StatusText = Loc.T("Manual.Status.SelectTemplate");
        NotifyProtocolUiChanged();
        // Label is computed on each read, so every option must raise its own notification to be
        // re-read.
        foreach (var t in Templates)
            t.NotifyLabelChanged();
    }
}

/// <summary>
/// Template choice shown in the list. Code selects the builder in ApplySelectedTemplate, and Label
/// resolves LabelKey through Loc.T on each read.
/// </summary>
public sealed class ManualTemplateOption : ObservableObject
{
    public ManualTemplateOption(string code, string labelKey)
    {
        Code = code;
        LabelKey = labelKey;
    }

    public string Code { get; }
    public string LabelKey { get; }
    public string Label => Loc.T(LabelKey);

    /// <summary>Force la revalidation de la propriété <see cref="Label"/> après un changement de culture.</summary>
    public void NotifyLabelChanged() => OnPropertyChanged(nameof(Label));
}
