/*
 * Holds the compose form's state and submits a new forum post, together with two small option
 * types used by the filters. SubmitAsync clears Error, then rejects a blank body or a signed-out
 * user with a localized message. Otherwise it calls the forum service while IsBusy is true, and
 * every failure returns null with Error set. SectionOption carries a section chip's label, dot
 * brush and selection state, and re-raises its chip brushes whenever the selection changes.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using System.Collections.ObjectModel;

namespace QualeRen.Windows.ViewModels;

public sealed class ComposeViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Unlike the catalog list, Sections here has no synthetic "all" entry.
    /// </summary>
    public ComposeViewModel(AppServices services) { _services = services; var lang = services.Settings.Language; L = new UiText(lang); Sections = new(Helpers.SectionCatalog.All.Select(section => new SectionOption(section.Id, Helpers.SectionCatalog.Label(section.Id, lang), section.Color))); }
    public UiText L { get; }
    public ObservableCollection<SectionOption> Sections { get; }
    private bool _busy; public bool IsBusy { get=>_busy; private set=>Set(ref _busy,value);} private string _error=""; public string Error { get=>_error; private set=>Set(ref _error,value);} 
    public bool IsSignedIn => _services.Auth.IsSignedIn;
    /// <summary>
    /// Only the body is validated; the title passes through as given. API errors show the server's
    /// message, and anything else, including cancellation, shows the generic compose error.
    /// </summary>
    public async Task<PostDto?> SubmitAsync(string section, string title, string body, CancellationToken cancellationToken = default)
    { Error=""; if(string.IsNullOrWhiteSpace(body)) { Error=L.ComposeEmptyError; return null;} if(!_services.Auth.IsSignedIn){Error=L.SignInToPost;return null;} IsBusy=true; try{ return await _services.Forum.CreatePostAsync(section,title,body,cancellationToken);} catch(ApiException ex){Error=ex.Message;return null;} catch{Error=L.ComposeError;return null;} finally{IsBusy=false;} }
}

public sealed record AvailabilityOption(string Id, string Label);

public sealed class SectionOption : ObservableObject
{
    private bool _selected;
    public SectionOption(string id, string label, string color)
    {
        // Only an option with id "all" starts selected; owners re-mark the selection later by
        // comparing ids.
        Id = id; Label = label; DotBrush = QualeRen.Windows.Helpers.Brushes.FromHex(color); _selected = id == "all";
    }
    public string Id { get; }
    public string Label { get; }
    public Microsoft.UI.Xaml.Media.Brush DotBrush { get; }
    public bool IsSelected
    {
        get => _selected;
        // Set returns early on an unchanged value, so the three chip brush notifications fire only
        // on a real change.
        set { if (!Set(ref _selected, value)) return; OnPropertyChanged(nameof(ChipBackground)); OnPropertyChanged(nameof(ChipForeground)); OnPropertyChanged(nameof(ChipBorder)); }
    }
    public Microsoft.UI.Xaml.Media.Brush ChipBackground => IsSelected ? QualeRen.Windows.Helpers.Brushes.Resource("GoldSoftBrush") : QualeRen.Windows.Helpers.Brushes.Resource("CardBrush");
    public Microsoft.UI.Xaml.Media.Brush ChipForeground => IsSelected ? QualeRen.Windows.Helpers.Brushes.Resource("GoldDeepBrush") : QualeRen.Windows.Helpers.Brushes.Resource("InkBrush");
    public Microsoft.UI.Xaml.Media.Brush ChipBorder => IsSelected ? QualeRen.Windows.Helpers.Brushes.Resource("GoldBrush") : QualeRen.Windows.Helpers.Brushes.Resource("HairlineBrush");
}
