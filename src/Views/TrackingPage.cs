/*
 * Navigating to this page creates a fresh native tracking view, using the navigation parameter as
 * a string. Navigating away disposes that view and clears the page content.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.UI.Core;

namespace QualeRen.Windows.Views;

[Bindable]
public sealed class TrackingPage : Page
{
    private NativeTrackingView? _tracking;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Disposes any view left from an earlier navigation before replacing it, so two views
        // never stay alive together.
        _tracking?.Dispose();
        _tracking = new NativeTrackingView(App.CurrentApp.Services, e.Parameter as string ?? "");
        Content = _tracking;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Dispose comes before the null and content reset, so the view is released exactly once.
        _tracking?.Dispose();
        _tracking = null;
        Content = null;
        base.OnNavigatedFrom(e);
    }
}
