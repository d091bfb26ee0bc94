/*
 * Holds the editable settings of a simulation dialog: the interval mode (fixed, or a minimum and
 * maximum range), the total duration, and SID generation (timestamp, or an incrementing number
 * with a prefix and suffix). Initialize runs first to store the active tests and to reload any
 * earlier options. Confirm validates the fields, builds ConfirmedOptions and closes the window
 * passed as the command parameter with true. Cancel clears those options and closes with false.
 * BuildRequest then wraps ConfirmedOptions, or an unvalidated snapshot of the current fields if
 * nothing was confirmed, together with the stored tests.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

public partial class RealisticLisSimulationDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Defaults are a fixed 5-minute interval over a 1-hour run, with timestamp-based SIDs.
    /// </summary>
    [ObservableProperty] private bool _useFixedInterval = true;
    [ObservableProperty] private decimal _fixedIntervalMinutes = 5m;
    [ObservableProperty] private decimal _rangeMinMinutes = 2m;
    [ObservableProperty] private decimal _rangeMaxMinutes = 10m;
    [ObservableProperty] private decimal _durationHours = 1m;
    [ObservableProperty] private decimal _durationMinutes;
    [ObservableProperty] private bool _sidUseTimestamp = true;
    [ObservableProperty] private decimal _sidFirstNumber = 1m;
    [ObservableProperty] private string _sidPrefix = string.Empty;
    [ObservableProperty] private string _sidSuffix = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasValidationMessage))]
    private string _validationMessage = string.Empty;

    /// <summary>
    /// Null until Confirm succeeds, and reset to null by Initialize and Cancel.
    /// </summary>
    public RealisticLisSimulationOptions? ConfirmedOptions { get; private set; }

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    public bool ShowFixedIntervalControls => UseFixedInterval;

    public bool ShowRangeIntervalControls => !UseFixedInterval;

    public bool ShowIncrementalSidControls => !SidUseTimestamp;

    /// <summary>
    /// The Show properties are computed from the mode flags, so they must be raised here or bound
    /// visibility would not follow the flag.
    /// </summary>
    partial void OnUseFixedIntervalChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFixedIntervalControls));
        OnPropertyChanged(nameof(ShowRangeIntervalControls));
    }

    partial void OnSidUseTimestampChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowIncrementalSidControls));
    }

    [RelayCommand]
    private void Confirm(object? parameter)
    {
        // Without a Window parameter, nothing is validated or stored.
        if (parameter is not Avalonia.Controls.Window window)
            return;

        ValidationMessage = string.Empty;

        // Negative hours or minutes count as zero. For example, -1 h with 30 min gives 30 minutes
        // and passes, while 0 h with 0 min is rejected.
        double dur = (double)(DurationHours < 0m ? 0m : DurationHours);
        double durMin = (double)(DurationMinutes < 0m ? 0m : DurationMinutes);
        if (dur * 60.0 + durMin <= 0)
        {
            ValidationMessage = "Indiquez une durée de simulation strictement positive (heures et/ou minutes).";
            return;
        }

        if (UseFixedInterval)
        {
            if (FixedIntervalMinutes <= 0m)
            {
                ValidationMessage = "L’intervalle fixe doit être supérieur à 0 minute.";
                return;
            }
        }
        else
        {
            // The range is checked only in range mode, and equal minimum and maximum values are
            // accepted.
            double minR = (double)RangeMinMinutes;
            double maxR = (double)RangeMaxMinutes;
            if (minR <= 0)
            {
                ValidationMessage = "Le minimum de la plage doit être supérieur à 0 minute.";
                return;
            }

            if (maxR < minR)
            {
                ValidationMessage = "Le maximum de la plage doit être supérieur ou égal au minimum.";
                return;
            }
        }

        // Values for the inactive interval mode are stored too, unvalidated. SidFirstNumber is
        // clamped to 0..2,147,483,646 and then truncated, so 3.7 becomes 3 and -5 becomes 0.
        ConfirmedOptions = new RealisticLisSimulationOptions
        {
            UseFixedInterval = UseFixedInterval,
            FixedIntervalMinutes = (double)FixedIntervalMinutes,
            RangeMinMinutes = (double)RangeMinMinutes,
            RangeMaxMinutes = (double)RangeMaxMinutes,
            DurationHours = dur,
            DurationMinutes = durMin,
            SidUseTimestamp = SidUseTimestamp,
            SidFirstNumber = (int)Math.Clamp((double)SidFirstNumber, 0, 2_147_483_646.0),
            SidPrefix = SidPrefix?.Trim() ?? string.Empty,
            SidSuffix = SidSuffix?.Trim() ?? string.Empty,
        };

        // Closing with true marks the dialog as confirmed.
        window.Close(true);
    }

    /// <summary>
    /// Stays empty until Initialize runs; BuildRequest passes it on unchanged.
    /// </summary>
    private IReadOnlyList<string> _activeTests = [];

    internal void Initialize(SidRequestGenerationRequest? existingRequest, IEnumerable<string> activeTests)
    {
        // The tests are copied, so later changes to the caller's sequence do not reach the
        // request.
        _activeTests = activeTests.ToList();
        ConfirmedOptions = null;
        // With no earlier request or options, the field defaults stay in place.
        if (existingRequest?.Options is not { } o)
            return;
        UseFixedInterval = o.UseFixedInterval;
        FixedIntervalMinutes = (decimal)o.FixedIntervalMinutes;
        RangeMinMinutes = (decimal)o.RangeMinMinutes;
        RangeMaxMinutes = (decimal)o.RangeMaxMinutes;
        DurationHours = (decimal)o.DurationHours;
        DurationMinutes = (decimal)o.DurationMinutes;
        SidUseTimestamp = o.SidUseTimestamp;
        SidFirstNumber = o.SidFirstNumber;
        SidPrefix = o.SidPrefix;
        SidSuffix = o.SidSuffix;
    }

    /// <summary>Sans confirmation (aucune fenêtre principale), la demande reprend l'état initialisé du dialogue.</summary>
    internal SidRequestGenerationRequest BuildRequest() => new(ConfirmedOptions ?? new RealisticLisSimulationOptions
    {
        UseFixedInterval = UseFixedInterval,
        FixedIntervalMinutes = (double)FixedIntervalMinutes,
        RangeMinMinutes = (double)RangeMinMinutes,
        RangeMaxMinutes = (double)RangeMaxMinutes,
        DurationHours = (double)DurationHours,
        DurationMinutes = (double)DurationMinutes,
        SidUseTimestamp = SidUseTimestamp,
        SidFirstNumber = (int)SidFirstNumber,
        SidPrefix = SidPrefix.Trim(),
        SidSuffix = SidSuffix.Trim(),
    }, _activeTests);

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        // Clearing this makes a later BuildRequest fall back to the current field values. Without
        // a Window, only the clear happens.
        ConfirmedOptions = null;
        if (parameter is Avalonia.Controls.Window window)
            window.Close(false);
    }
}
