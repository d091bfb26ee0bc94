/*
 * Dialog window whose layout and bindings come entirely from its markup.
 */
using Avalonia.Controls;

namespace JalriRel.Views;

public partial class IncrementalWorkloadDialog : Window
{
    public IncrementalWorkloadDialog()
    {
        InitializeComponent();
    }
}
