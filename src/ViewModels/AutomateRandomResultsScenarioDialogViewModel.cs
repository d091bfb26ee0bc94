/*
 * Holds the settings of an automated random-results scenario as decimals bound to the dialog.
 * Confirm validates them, then rounds, clamps and trims them into an
 * AutomateRandomResultsScenarioOptions stored in ConfirmedOptions, and closes the window with
 * true. Generated change notifications keep SidPreviewExample and the Show* visibility flags in
 * step with the inputs they read. Cancel closes with false and does not touch ConfirmedOptions, so
 * a caller reads that property only after a true result.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;
using System;

namespace JalriRel.ViewModels;

public partial class AutomateRandomResultsScenarioDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Toggling this recomputes both the SID preview and the SID control visibility, since both
    /// read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSidPatternControls))]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private bool _useSidPatternWorklistQuery;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private string _sampleIdPrefix = "SID";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private string _sampleIdSuffix = string.Empty;

    /// <summary>
    /// Decimal values can lie outside the long range, so Confirm checks the range before casting.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private decimal _firstSampleNumber = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private decimal _sidNumericIncrement = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidPreviewExample))]
    private decimal _sidNumberPadWidth = 0;

    [ObservableProperty]
    private bool _useRandomPollInterval;

    [ObservableProperty]
    private decimal _pollIntervalSeconds = 5;

    [ObservableProperty]
    private decimal _pollIntervalMinSeconds = 3;

    [ObservableProperty]
    private decimal _pollIntervalMaxSeconds = 12;

    [ObservableProperty]
    private decimal _resultDelayMinSeconds = 2;

    [ObservableProperty]
    private decimal _resultDelayMaxSeconds = 8;

    [ObservableProperty]
    private decimal _maxConcurrentSends = 2;

    /// <summary>
    /// Confirm turns negative values into 0.
    /// </summary>
    [ObservableProperty]
    private decimal _maxTotalResultSends = 0;

    [ObservableProperty]
    private decimal _durationMinutes = 30;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationMessage))]
    private string _validationMessage = string.Empty;

    public AutomateRandomResultsScenarioOptions? ConfirmedOptions { get; private set; }

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>
    /// Builds a throwaway options object holding only prefix, suffix and pad width, then formats
    /// the first two SIDs. For example, a first number of 1 and an increment of 2.6 format 1 and 4,
    /// because the increment is rounded to 3.
    /// </summary>
    public string SidPreviewExample
    {
        get
        {
            if (!UseSidPatternWorklistQuery)
                return string.Empty;

            var d = new AutomateRandomResultsScenarioOptions
            {
                SampleIdPrefix = (SampleIdPrefix ?? string.Empty).Trim(),
                SampleIdSuffix = (SampleIdSuffix ?? string.Empty).Trim(),
                SidNumberPadWidth = (int)Math.Clamp(Math.Round(SidNumberPadWidth), 0, 32)
            };
            var a = AutomateSidPatternFormatter.FormatSid(d, (long)FirstSampleNumber);
            var b = AutomateSidPatternFormatter.FormatSid(d, (long)FirstSampleNumber + (long)Math.Round(SidNumericIncrement));
            return $"Ex. {a}, {b}, …";
        }
    }

    /// <summary>
    /// ShowFixedPollControls and ShowRandomPollControls are computed, so their change must be
    /// raised by hand when this flag flips.
    /// </summary>
    partial void OnUseRandomPollIntervalChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFixedPollControls));
        OnPropertyChanged(nameof(ShowRandomPollControls));
    }

    public bool ShowFixedPollControls => !UseRandomPollInterval;

    public bool ShowRandomPollControls => UseRandomPollInterval;

    public bool ShowSidPatternControls => UseSidPatternWorklistQuery;

    [RelayCommand]
    private void Confirm(object? parameter)
    {
        // The command parameter must be the dialog's Window; any other value makes the command do
        // nothing.
        if (parameter is not Window window)
            return;

        // Clears any earlier error first; each failed check below sets a message and returns
        // without closing.
        ValidationMessage = string.Empty;
        // Only the active polling mode is checked, and the fields of the inactive mode are copied
        // unchecked.
        if (!UseRandomPollInterval)
        {
            if (PollIntervalSeconds <= 0)
            {
                ValidationMessage = "L’intervalle entre deux interrogations worklist doit être > 0 s.";
                return;
            }
        }
        else
        {
            var min = (double)PollIntervalMinSeconds;
            var max = (double)PollIntervalMaxSeconds;
            if (min <= 0)
            {
                ValidationMessage = "Le délai minimum de poll doit être > 0 s.";
                return;
            }
            // Equal minimum and maximum values pass.
            if (max < min)
            {
                ValidationMessage = "Le délai maximum de poll doit être ≥ au minimum.";
                return;
            }
        }

        var rmin = (double)ResultDelayMinSeconds;
        var rmax = (double)ResultDelayMaxSeconds;
        // Unlike the poll delays, result delays of zero are accepted.
        if (rmin < 0 || rmax < 0)
        {
            ValidationMessage = "Les délais résultat ne peuvent pas être négatifs.";
            return;
        }
        if (rmax < rmin)
        {
            ValidationMessage = "Le délai résultat max doit être ≥ au min.";
            return;
        }

        // Out-of-range values are clamped silently, and the cast truncates: 0 becomes 1, 50
        // becomes 32, 2.7 becomes 2.
        var maxConcurrent = (int)Math.Clamp((double)MaxConcurrentSends, 1, 32);
        // For example, -5 becomes 0 and 3.9 becomes 3.
        var maxTotal = (int)Math.Max(0, (double)MaxTotalResultSends);
        var duration = (double)DurationMinutes;

        if (UseSidPatternWorklistQuery)
        {
            // Applies the same rounding as the stored value, so 0.4 is rejected, and so is 0.5,
            // which Math.Round sends to the even value 0.
            if ((int)Math.Round(SidNumericIncrement) == 0)
            {
                ValidationMessage = "L’incrément SID ne peut pas être 0.";
                return;
            }
            if (FirstSampleNumber < long.MinValue || FirstSampleNumber > long.MaxValue)
            {
                ValidationMessage = "Numéro du premier échantillon hors plage (long).";
                return;
            }
        }

        // The same rounding and 0–32 clamp as the preview, so the stored width matches what the
        // user saw.
        var pad = (int)Math.Clamp(Math.Round(SidNumberPadWidth), 0, 32);

        ConfirmedOptions = new AutomateRandomResultsScenarioOptions
        {
            PollIntervalSeconds = (double)PollIntervalSeconds,
            UseRandomPollInterval = UseRandomPollInterval,
            PollIntervalMinSeconds = (double)PollIntervalMinSeconds,
            PollIntervalMaxSeconds = (double)PollIntervalMaxSeconds,
            ResultDelayMinSeconds = rmin,
            ResultDelayMaxSeconds = rmax,
            MaxConcurrentSends = maxConcurrent,
            MaxTotalResultSends = maxTotal,
            DurationMinutes = duration,
            UseSidPatternWorklistQuery = UseSidPatternWorklistQuery,
            SampleIdPrefix = (SampleIdPrefix ?? string.Empty).Trim(),
            SampleIdSuffix = (SampleIdSuffix ?? string.Empty).Trim(),
            FirstSampleNumber = (long)FirstSampleNumber,
            SidNumericIncrement = (int)Math.Round(SidNumericIncrement),
            SidNumberPadWidth = pad
        };
        // A true result signals that ConfirmedOptions now holds the validated values.
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        if (parameter is not Window window)
            return;
        window.Close(false);
    }
}
