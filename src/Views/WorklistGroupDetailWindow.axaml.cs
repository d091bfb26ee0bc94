/*
 * Shows a modal detail window for a worklist group, with order rows built in code rather than in
 * markup. The shared template calls BuildOrderItem for each row, which stacks editable text fields
 * bound two-way to the row's OrderId, TestCode, Status and TestName. When the window closes, a
 * WorklistGroupDetailViewModel data context is detached from its session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using JalriRel.ViewModels;

namespace JalriRel.Views;

/// <summary>
/// Modale de détail d'un groupe de la worklist.
/// </summary>
public partial class WorklistGroupDetailWindow : Window
{
    private const string MonospaceFonts = "Cascadia Code,Consolas,monospace";

    /// <summary>
    /// One static template serves every window; the factory ignores its arguments, so each row gets
    /// a fresh control tree whose bindings resolve against that row's data context.
    /// </summary>
    internal static readonly FuncDataTemplate<object> OrderItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildOrderItem());

    public WorklistGroupDetailWindow()
    {
        InitializeComponent();
        // Set after InitializeComponent, which is what assigns OrdersList.
        OrdersList.ItemTemplate = OrderItemTemplate;
        Closing += (_, _) =>
        {
            // A null or other data context is left untouched.
            if (DataContext is WorklistGroupDetailViewModel vm)
                vm.DetachFromSession();
        };
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private static Control BuildOrderItem()
    {
        var monoFont = new FontFamily(MonospaceFonts);

        var content = new StackPanel { Spacing = 8 };

        content.Children.Add(CreateField("N° commande (OBR-2 / ORC-2)", "OrderId", "ORD001", monoFont));

        // Two equal star columns with a 12-pixel gap column between them; the fields take columns
        // 0 and 2.
        var codeStatusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(12, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };

        var testCodeField = CreateField("Code test", "TestCode", null, monoFont);
        Grid.SetColumn(testCodeField, 0);
        codeStatusGrid.Children.Add(testCodeField);

        var statusField = CreateField("Statut", "Status", "SC", monoFont);
        Grid.SetColumn(statusField, 2);
        codeStatusGrid.Children.Add(statusField);

        content.Children.Add(codeStatusGrid);

        content.Children.Add(CreateField("Libellé test", "TestName", "Libellé", null));

        // The bottom-only 1-pixel border separates consecutive rows.
        return new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF3F4F6)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = content
        };
    }

    /// <summary>
    /// A null watermark or font leaves the TextBox default in place.
    /// </summary>
    private static StackPanel CreateField(string label, string bindingPath, string? watermark, FontFamily? fontFamily)
    {
        var field = new StackPanel { Spacing = 2 };

        var caption = new TextBlock { Text = label };
        caption.Classes.Add("detailLabel");
        field.Children.Add(caption);

        var input = new TextBox();
        // TwoWay writes the user's edits back to the row object's property.
        input.Bind(TextBox.TextProperty, new Binding(bindingPath) { Mode = BindingMode.TwoWay });
        if (fontFamily != null)
        {
            input.FontFamily = fontFamily;
        }
        if (watermark != null)
        {
            input.Watermark = watermark;
        }
        field.Children.Add(input);

        return field;
    }
}
