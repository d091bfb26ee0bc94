using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JalriRel.Services;

namespace JalriRel.ViewModels;

/// <summary>
/// Base des view models : relaie le changement de langue vers <see cref="OnCultureChanged"/> sur le
/// thread de l'interface.
/// </summary>
public class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
        LocalizationService.Instance.CultureChanged += (_, _) => Dispatcher.UIThread.Post(OnCultureChanged);
    }

    /// <summary>Appelée après un changement de langue ; les libellés calculés s'y relisent.</summary>
    protected virtual void OnCultureChanged()
    {
    }

    /// <summary>Signale le changement de plusieurs propriétés calculées.</summary>
    protected void Notify(params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            OnPropertyChanged(name);
    }
}
