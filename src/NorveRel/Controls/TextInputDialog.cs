/*
 * Shows a modal text prompt over the desktop main window and returns what the user typed, or null
 * when the prompt is cancelled, closed or cannot be shown. The click handlers write to a captured
 * local, which is read only after the awaited dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorveRel.Controls;

public static class TextInputDialog
{
    public static async Task<string?> AskAsync(string title, string label, string initialValue = "", bool multiline = false)
    {
        // With no classic desktop lifetime or no main window there is no owner to centre on, so
        // the prompt is skipped and null is returned.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime d || d.MainWindow is not Window owner) return null;
        var win=new Window{Title=title,Width=520,MinHeight=190,WindowStartupLocation=WindowStartupLocation.CenterOwner,CanResize=false,TransparencyLevelHint=new[]{WindowTransparencyLevel.None}};
        string? result=null;
        var box=new TextBox{Text=initialValue,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,Width=440,Height=multiline?84:36,Classes={"field"}};
        var ok=new Button{Content="Valider",Classes={"primaryBtn"},Width=92,Height=34,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
        var cancel=new Button{Content="Annuler",Classes={"secondaryBtn"},Width=92,Height=34,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
        // In multiline mode a blank or whitespace-only answer leaves result null, so it reads like
        // a cancel; single-line mode returns the text even when it is empty.
        ok.Click+=(_,_)=>{result=multiline&&string.IsNullOrWhiteSpace(box.Text)?result:box.Text;win.Close();}; cancel.Click+=(_,_)=>win.Close();
        win.Content=new StackPanel{Margin=new Thickness(26),Spacing=16,Children={new TextBlock{Text=title,FontSize=20,FontWeight=FontWeight.SemiBold},new TextBlock{Text=label,FontSize=15},box,new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,HorizontalAlignment=HorizontalAlignment.Right,Children={cancel,ok}}}};
        await win.ShowDialog(owner); return result;
    }
}
