using CommunityToolkit.Mvvm.ComponentModel;
using JalriRel.Localization;
using JalriRel.Models;

namespace JalriRel.ViewModels;

/// <summary>
/// Combo box option whose label is re-evaluated through <see cref="Loc.T"/> on every access.
/// Call <see cref="RefreshLabel"/> after switching languages so the open ComboBox text stays in sync.
/// </summary>
public abstract class LocalizedComboOption : ObservableObject
{
    /// <summary>
    /// The key is stored, not the translated text, so the label can follow a later language change.
    /// </summary>
    protected LocalizedComboOption(string labelKey) => LabelKey = labelKey;

    public string LabelKey { get; }

    /// <summary>
    /// This is looked up on every read, so bindings only show a new translation after a change
    /// notification.
    /// </summary>
    public string Label => Loc.T(LabelKey);

    /// <summary>
    /// This only raises PropertyChanged for Label. The key and the wrapped value stay the same, so
    /// the selected item is kept.
    /// </summary>
    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

/// <summary>
/// Each subclass pairs one fixed enum value with its label key. The selection is read from Mode or
/// Protocol, never from Label.
/// </summary>
public sealed class ConnectionRoleOption : LocalizedComboOption
{
    public ConnectionRoleOption(ConnectionMode mode, string labelKey)
        : base(labelKey) => Mode = mode;

    public ConnectionMode Mode { get; }
}

public sealed class TcpModeOption : LocalizedComboOption
{
    public TcpModeOption(TcpConnectionMode mode, string labelKey)
        : base(labelKey) => Mode = mode;

    public TcpConnectionMode Mode { get; }
}

public sealed class WorklistDeliveryOption : LocalizedComboOption
{
    public WorklistDeliveryOption(WorklistDeliveryMode mode, string labelKey)
        : base(labelKey) => Mode = mode;

    public WorklistDeliveryMode Mode { get; }
}

public sealed class LabProtocolOption : LocalizedComboOption
{
    public LabProtocolOption(LabProtocol protocol, string labelKey)
        : base(labelKey) => Protocol = protocol;

    public LabProtocol Protocol { get; }
}
