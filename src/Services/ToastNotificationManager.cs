/*
 * Manages short-lived notifications for the home window. Each helper builds a ToastItem whose kind
 * selects its colour. Show posts to the UI thread, adds the toast there and schedules its removal
 * five seconds later.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace JalriRel.Services;

/// <summary>Une notification affichée quelques secondes dans la fenêtre d'accueil.</summary>
public sealed record ToastItem(string Kind, string Title, string Message)
{
    /// <summary>
    /// Any kind other than the three named ones, including "info", gets the blue colour.
    /// </summary>
    public string Color => Kind switch
    {
        "error" => "#DC2626",
        "warning" => "#D97706",
        "success" => "#059669",
        _ => "#2563EB"
    };
    public bool HasTitle => Title.Length > 0;
}

/// <summary>Notifications éphémères (toasts) affichées par la fenêtre d'accueil.</summary>
public static class ToastNotificationManager
{
    public static ObservableCollection<ToastItem> Toasts { get; } = new();

    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(5);

    public static void Info(string message) => Show(new ToastItem("info", string.Empty, message));
    public static void Error(string title, string message) => Show(new ToastItem("error", title, message));
    public static void Warning(string title, string message) => Show(new ToastItem("warning", title, message));
    public static void Success(string title, string message) => Show(new ToastItem("success", title, message));

    private static void Show(ToastItem toast)
    {
        // Both the add and the timed removal run on the UI thread, so a toast can be raised from
        // any thread.
        Dispatcher.UIThread.Post(() =>
        {
            Toasts.Add(toast);
            // Records compare by value, so when two identical toasts are shown together, a timer
            // may remove the other equal one first.
            DispatcherTimer.RunOnce(() => Toasts.Remove(toast), Duration);
        });
    }
}
