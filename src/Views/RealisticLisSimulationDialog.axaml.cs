/*
 * Dialog window for the realistic simulation setup that hands work to its view model. LoadRequest
 * passes the request and active tests to the view model, and BuildRequestFromSelection reads the
 * result back.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using JalriRel.Services;
using JalriRel.ViewModels;

namespace JalriRel.Views;

public partial class RealisticLisSimulationDialog : Window
{
    public RealisticLisSimulationDialog()
    {
        InitializeComponent();
    }

    internal void LoadRequest(SidRequestGenerationRequest? existingRequest, IEnumerable<string> activeTests)
    {
        // When the DataContext is not the expected view model, loading does nothing.
        if (DataContext is not RealisticLisSimulationDialogViewModel vm)
        {
            return;
        }

        vm.Initialize(existingRequest, activeTests);
    }

    internal SidRequestGenerationRequest BuildRequestFromSelection()
    {
        // Unlike loading, building without the view model throws, so callers never get an empty
        // request.
        if (DataContext is not RealisticLisSimulationDialogViewModel vm)
        {
            throw new InvalidOperationException("Realistic dialog view model is not initialized.");
        }

        return vm.BuildRequest();
    }
}
