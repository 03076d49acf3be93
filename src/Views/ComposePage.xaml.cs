/*
 * Hosts a NativeDocumentView for composing or editing a post and builds a new one on every
 * navigation. The navigation parameter is either a ComposeNavigationArgs carrying the edit id,
 * kind and language, or a bare string edit id. Leaving the page disposes the view and empties the
 * host.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace QualeRen.Windows.Views;

public sealed partial class ComposePage : Page
{
    private NativeDocumentView? _document;

    public ComposePage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Dispose any view left from an earlier navigation before replacing it.
        _document?.Dispose();
        DocumentHost.Children.Clear();
        string? editId = null;
        string? kind = null;
        string? editLanguage = null;
        if (e.Parameter is ComposeNavigationArgs args)
        {
            editId = args.EditPostId;
            kind = args.Kind;
            editLanguage = args.EditLanguage;
        }
        else if (e.Parameter is string id)
        {
            editId = id;
        }

        // Edit mode is on whenever an edit id was given. A string parameter leaves kind and
        // language null.
        _document = new NativeDocumentView(
            App.CurrentApp.Services,
            editId,
            editId is not null,
            kind,
            editLanguage
        );
        DocumentHost.Children.Add(_document);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _document?.Dispose();
        _document = null;
        DocumentHost.Children.Clear();
        base.OnNavigatedFrom(e);
    }
}
