/*
 * Dialog window for editing the scenario banks. LoadData and BuildResultFromSelection forward to
 * its view model's Initialize and BuildResult.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Services;
using JalriRel.ViewModels;

namespace JalriRel.Views
{
    public partial class ScenarioBanksDialog : Window
    {
        public ScenarioBanksDialog()
        {
            InitializeComponent();
        }

        internal void LoadData(ScenarioBanksDialogResult? existingData)
        {
            // A missing or different DataContext makes loading do nothing.
            if (DataContext is not ScenarioBanksDialogViewModel vm)
            {
                return;
            }

            vm.Initialize(existingData);
        }

        internal ScenarioBanksDialogResult BuildResultFromSelection()
        {
            // Reading a result without the view model throws instead of returning empty banks.
            if (DataContext is not ScenarioBanksDialogViewModel vm)
            {
                throw new InvalidOperationException("Scenario banks dialog view model is not initialized.");
            }

            return vm.BuildResult();
        }
    }
}
