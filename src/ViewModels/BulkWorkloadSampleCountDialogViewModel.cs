/*
 * Holds the sample count for a bulk workload dialog. Confirm clamps it to 1–5000 before closing
 * with true, and Cancel closes with false without clamping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalriRel.ViewModels;

public partial class BulkWorkloadSampleCountDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private decimal _sampleCount = 10;

    [RelayCommand]
    private void Confirm(object? parameter)
    {
        if (parameter is not Avalonia.Controls.Window window)
            return;
        // Fractions are not rounded here, so 2.5 stays 2.5.
        if (SampleCount < 1)
            SampleCount = 1;
        if (SampleCount > 5000)
            SampleCount = 5000;
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        if (parameter is not Avalonia.Controls.Window window)
            return;
        window.Close(false);
    }
}
