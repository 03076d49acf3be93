/*
 * Post detail page that creates a new NativeDocumentView for the post id passed on each
 * navigation, replacing any previous view. A parameter that is not a string post id navigates back
 * instead. Leaving the page disposes the view and empties the host.
 */
namespace QualeRen.Windows.Views;

using QualeRen.Windows.Controls;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Forum thread detail hosting a native document view for the post.</summary>
public sealed partial class PostDetailPage : Page
{
    private NativeDocumentView? _document;

    public PostDetailPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The previous document is disposed before the host is cleared, so a page reused across
        // navigations does not keep an old view alive.
        _document?.Dispose();
        DocumentHost.Children.Clear();
        if (e.Parameter is string id && ForumService.IsPostId(id))
        {
            _document = new NativeDocumentView(App.CurrentApp.Services, id);
            DocumentHost.Children.Add(_document);
        }
        else App.CurrentApp.Services.Navigation.GoBack();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _document?.Dispose();
        // Nulling the field stops a later OnNavigatedTo from disposing the same view twice.
        _document = null;
        DocumentHost.Children.Clear();
        base.OnNavigatedFrom(e);
    }
}
