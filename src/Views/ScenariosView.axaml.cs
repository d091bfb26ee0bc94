/*
 * User control whose layout and bindings come entirely from its markup.
 */
using Avalonia.Controls;

namespace JalriRel.Views;

public partial class ScenariosView : UserControl
{
    public ScenariosView()
    {
        InitializeComponent();
    }
}
