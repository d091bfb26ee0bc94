using System.Collections.ObjectModel;
using JalriRel.Models;
using JalriRel.ViewModels;
using JalriRel.Views;

namespace JalriRel.Services;

/// <summary>Un onglet de la fenêtre des sessions.</summary>
public sealed class SessionTabItem
{
    public SessionTabItem(SessionViewModel session)
    {
        Session = session;
        var c = session.Config;
        Title = $"{c.Mode} · {(session.IsAstm ? "ASTM" : "HL7")} · {c.Host}:{c.Port}";
    }

    public SessionViewModel Session { get; }
    public string Title { get; }
}

/// <summary>
/// Sessions ouvertes : une seule fenêtre à onglets, créée avec la première session et fermée avec la
/// dernière ; chaque ouverture ou fermeture signale le nouveau compte.
/// </summary>
public static class SessionWindowService
{
    private static SessionWindow? _window;

    public static ObservableCollection<SessionTabItem> OpenSessionTabs { get; } = new();
    public static int OpenSessionCount => OpenSessionTabs.Count;
    /// <summary>Paramètres du lanceur, transmis aux sessions (simulation réaliste).</summary>
    public static ParametersViewModel? Parameters { get; set; }
    public static event EventHandler? SessionCountChanged;

    /// <summary>Ouvre le lien ; lève une exception si la connexion échoue (aucun onglet n'est alors créé).</summary>
    public static async Task OpenAndConnectAsync(ConnectionConfig config)
    {
        var session = new SessionViewModel(config, new ConnectionManager());
        bool connected;
        try
        {
            connected = await session.Connection.ConnectAsync(config);
        }
        catch
        {
            session.Dispose();
            throw;
        }
        if (!connected)
        {
            session.Dispose();
            throw new InvalidOperationException($"Connexion impossible à {config.Host}:{config.Port}.");
        }

        var tab = new SessionTabItem(session);
        OpenSessionTabs.Add(tab);
        if (_window == null)
        {
            _window = new SessionWindow();
            _window.Closed += OnWindowClosed;
            _window.Show();
        }
        _window.SelectTab(tab);
        _window.Activate();
        SessionCountChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Ferme le lien d'une session et retire son onglet.</summary>
    public static async Task CloseSessionAsync(SessionViewModel session)
    {
        var tab = OpenSessionTabs.FirstOrDefault(t => t.Session == session);
        if (tab == null) return;
        OpenSessionTabs.Remove(tab);
        await session.Connection.DisconnectAsync();
        session.Dispose();
        SessionCountChanged?.Invoke(null, EventArgs.Empty);
        if (OpenSessionTabs.Count == 0)
            _window?.Close();
    }

    private static async void OnWindowClosed(object? sender, EventArgs e)
    {
        // Fermer la fenêtre termine toutes ses sessions.
        _window = null;
        foreach (var tab in OpenSessionTabs.ToList())
            await CloseSessionAsync(tab.Session);
    }
}
