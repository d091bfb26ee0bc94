/*
 * Wraps one ExchangeEntry for display in a session log. Most properties are read straight from the
 * entry. The direction label and the expand or collapse button text are translated and refresh
 * when the language changes. IsExpanded controls whether the raw message is shown, and
 * ToggleExpand keeps the properties that depend on it current. Call Detach when the entry is
 * discarded so the language subscription ends.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

public partial class ExchangeEntryViewModel : ObservableObject
{
    private readonly bool _isAstmProtocol;
    public ExchangeEntry Entry { get; }

    [ObservableProperty]
    private bool _isExpanded;

    public ExchangeEntryViewModel(ExchangeEntry entry, bool isAstmProtocol = false)
    {
        Entry = entry;
        _isAstmProtocol = isAstmProtocol;
        // LocalizationService.Instance is shared and keeps this handler, so the view model stays
        // reachable until Detach runs.
        LocalizationService.Instance.CultureChanged += OnCultureChanged;
    }

    /// <summary>Se désabonne du changement de langue (fermeture de la session).</summary>
    public void Detach() => LocalizationService.Instance.CultureChanged -= OnCultureChanged;

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // Only these two properties are built with Loc.T, so only they need a refresh when the
        // language changes.
        OnPropertyChanged(nameof(DirectionLabel));
        OnPropertyChanged(nameof(ToggleLabel));
    }

    public bool IsSent => Entry.IsSent;
    public string DirectionLabel => Entry.IsSent ? Loc.T("Session.Sent") : Loc.T("Session.Received");
    public string DirectionColor => Entry.IsSent ? "#38BDF8" : "#10B981";
    /// <summary>
    /// Example: 2:03:07.125 PM shows as 14:03:07.125, using a 24-hour clock with milliseconds.
    /// </summary>
    public string TimestampText => Entry.Timestamp.ToString("HH:mm:ss.fff");
    public string MessageType => Entry.MessageType;
    public string Summary => Entry.Summary;
    public string RawHl7 => FormatRaw(Entry.RawHl7);

    public string CardBackground => Entry.IsSent ? "#0F1E35" : "#0D2218";
    public string DirectionIcon => Entry.IsSent ? "▲" : "▼";
    /// <summary>
    /// Checks are prefix matches, tried top to bottom, and the first match wins; "ORU^R01" gives
    /// amber, while an unlisted type such as "ADT" falls to the dark grey default.
    /// </summary>
    public string TypeBackground => Entry.MessageType switch
    {
        var t when t.StartsWith("QBP") || t.StartsWith("ASTM Query") => "#0284C7",
        var t when t.StartsWith("RSP") || t.StartsWith("ASTM O")     => "#059669",
        var t when t.StartsWith("ORU") || t.StartsWith("OUL") || t.StartsWith("ASTM R") => "#D97706",
        var t when t.StartsWith("ACK") || t.StartsWith("ASTM Ack")   => "#6B7280",
        _                                                             => "#374151",
    };
    public string BadgeBackground => TypeBackground;
    public bool ShowRaw => IsExpanded;
    /// <summary>
    /// A channel of zero or less hides the channel badge.
    /// </summary>
    public bool ShowChannel => Entry.Channel > 0;
    public string ChannelLabel => $"CH{Entry.Channel}";
    /// <summary>
    /// Channel 2 is purple; every other channel, including 1, is cyan.
    /// </summary>
    public string ChannelColor => Entry.Channel == 2 ? "#7C3AED" : "#0891B2";
    public string ToggleLabel => IsExpanded
        ? (_isAstmProtocol ? Loc.T("Session.HideAstm") : Loc.T("Session.HideHl7"))
        : (_isAstmProtocol ? Loc.T("Session.ShowAstm") : Loc.T("Session.ShowHl7"));

    [RelayCommand]
    private void ToggleExpand()
    {
        IsExpanded = !IsExpanded;
        // ShowRaw and ToggleLabel are computed from IsExpanded, and the generated setter raises a
        // notification only for IsExpanded, so these two need their own.
        OnPropertyChanged(nameof(ShowRaw));
        OnPropertyChanged(nameof(ToggleLabel));
    }

    [RelayCommand]
    private void ToggleRaw() => ToggleExpand();

    /// <summary>
    /// Each carriage return becomes CR LF, so segments that are separated by a bare CR appear on
    /// separate lines.
    /// </summary>
    private static string FormatRaw(string raw) =>
        raw.Replace("\r", "\r\n");
}
