/*
 * Dialog window whose layout and bindings come entirely from its markup.
 */
using Avalonia.Controls;

namespace JalriRel.Views;

public partial class Hl70078FlagsDialog : Window
{
    public Hl70078FlagsDialog()
    {
        InitializeComponent();
    }
}
