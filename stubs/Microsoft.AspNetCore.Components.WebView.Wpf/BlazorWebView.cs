// Stand-in de compilation de Microsoft.AspNetCore.Components.WebView.Wpf : ce n'est pas une vue web.
// Il ne porte que les membres que MainWindow utilise, pour que le projet Desktop compile hors de Windows.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Hôte des composants Blazor dans une fenêtre WPF (stand-in : n'affiche rien).</summary>
public class BlazorWebView : Control
{
    public string? HostPage { get; set; }
    public ObservableCollection<RootComponent> RootComponents { get; } = new();
    public IServiceProvider? Services { get; set; }
}

/// <summary>Composant racine : le sélecteur CSS de la page hôte et le type du composant.</summary>
public class RootComponent
{
    public string Selector { get; set; } = string.Empty;
    public Type? ComponentType { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Enregistre les services de la vue web (aucun dans ce stand-in).</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
}
