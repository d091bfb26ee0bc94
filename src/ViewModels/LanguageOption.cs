/*
 * Pairs a language code with a localization key. Label is resolved through Loc.T on each read, and
 * NotifyLabelChanged makes bindings read it again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalriRel.Localization;

namespace JalriRel.ViewModels;

public sealed class LanguageOption : ObservableObject
{
    public LanguageOption(string code, string labelKey)
    {
        Code = code;
        LabelKey = labelKey;
    }

    public string Code { get; }
    public string LabelKey { get; }
    public string Label => Loc.T(LabelKey);

    public void NotifyLabelChanged() => OnPropertyChanged(nameof(Label));
}
