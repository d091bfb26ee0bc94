using Avalonia.Controls;

namespace JalriRel.Views;

/// <summary>Onglet Manuel : saisie et envoi d'une trame, affichage de la réponse (DataContext = ManualEntryViewModel).</summary>
public partial class ManualEntryView : UserControl
{
    public ManualEntryView()
    {
        InitializeComponent();
    }
}
