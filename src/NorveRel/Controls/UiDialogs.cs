/*
 * Gives callers short entry points for the app's dialogs: two text prompts that forward to
 * TextInputDialog with multiline off or on, and a yes/no confirmation built the same way as a
 * modal window over the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace NorveRel.Controls;

public static class UiDialogs
{
    public static Task<string?> AskTextAsync(string title, string label, string initialValue = "")
        => TextInputDialog.AskAsync(title, label, initialValue);

    public static Task<string?> AskMultilineTextAsync(string title, string label, string initialValue = "")
        => TextInputDialog.AskAsync(title, label, initialValue, multiline: true);

    public static async Task<bool> ConfirmAsync(string title, string message)
    {
        // With no desktop main window to own the dialog, the question is not asked and the action
        // counts as confirmed.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime d || d.MainWindow is not Window owner)
            return true;

        var dlg = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height, MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.None }
        };
        // Stays null if the window is closed from its title bar instead of by a button.
        bool? result = null;
        var yes = new Button { Content = "Oui", Classes = { "primaryBtn" }, Width = 92, Height = 34, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        var no = new Button { Content = "Non", Classes = { "secondaryBtn" }, Width = 92, Height = 34, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        yes.Click += (_, _) => { result = true; dlg.Close(); };
        no.Click += (_, _) => { result = false; dlg.Close(); };
        // The buttons are listed no then yes, so in the right-aligned row Oui sits at the far
        // right.
        dlg.Content = new StackPanel { Margin = new Thickness(26), Spacing = 18, Children =
        {
            new TextBlock { Text = title, FontSize = 20, FontWeight = Avalonia.Media.FontWeight.SemiBold },
            new TextBlock { Text = message, FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { no, yes } }
        }};
        await dlg.ShowDialog(owner);
        // Only an explicit Oui yields true; Non and closing the window both give false.
        return result == true;
    }
}
