/*
 * Lists the signed-in account's posts and articles and lets the user filter them by visibility and
 * title, change each one's visibility, open or edit it, add a missing language version, or delete
 * it. The constructor builds an AccountScreen with RenderAsync as its render callback and adds two
 * compose buttons to its header. RenderAsync fetches the posts into _allPosts, builds the filter
 * row and an empty list container, then calls RebuildList. Later filter changes and deletions call
 * RebuildList again, which filters the cached list in memory without fetching again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Views;

[Bindable]
public sealed class ManagementPage : Page
{
    /// <summary>
    /// Supplies the header, body, sign-in check, account id, RunAsync and Status used throughout
    /// the page.
    /// </summary>
    private readonly AccountScreen _screen;
    private readonly AppServices _services = App.CurrentApp.Services;
    /// <summary>
    /// Cached result of the last GetManagementAsync call. RebuildList filters this list and
    /// deletion removes entries from it, so the view updates without another fetch.
    /// </summary>
    private List<ManagementPostDto> _allPosts = [];
    /// <summary>
    /// Holds one of "all", "public", "friends" or "private"; "all" skips the visibility test in
    /// RebuildList. Being a field, it survives a re-render.
    /// </summary>
    private string _visibilityFilter = "all";
    /// <summary>
    /// Raw search text, kept across renders because RenderAsync seeds the new search box with it.
    /// </summary>
    private string _searchQuery = "";
    /// <summary>
    /// Null until RenderAsync runs, and RebuildList returns early while it is null.
    /// </summary>
    private StackPanel? _listContainer;

    public ManagementPage()
    {
        // RenderAsync is passed in as a callback and is not called from this constructor.
        _screen = new AccountScreen(this, _services,
            T("Publications", "内容管理", "Publicaciones"),
            T("Manage visibility, bilingual versions, edits and drafts across your posts and articles.", "统一管理你发布的帖子与长文，调整可见范围、补充双语版本或编辑内容。", "Gestiona la visibilidad, versiones bilingües y ediciones de tus notas y artículos."),
            RenderAsync,
            T("AUTHOR STUDIO", "创作工作台", "ESTUDIO DEL AUTOR"), 960);

        _screen.HeaderActions.Children.Add(NativeForms.Button(
            T("Write article", "写文章", "Escribir artículo"),
            () =>
            {
                // Composing needs a signed-in user, so a signed-out user is sent to login instead;
                // nothing is awaited, hence the completed task.
                if (_services.Auth.IsSignedIn)
                {
                    _services.Navigation.OpenCompose(null, "article", null);
                }
                else
                {
                    _services.Navigation.OpenLogin();
                }
                return Task.CompletedTask;
            }));
        _screen.HeaderActions.Children.Add(NativeForms.Button(
            T("Write post", "发帖", "Escribir nota"),
            () =>
            {
                if (_services.Auth.IsSignedIn)
                {
                    _services.Navigation.OpenCompose(null, "post", null);
                }
                else
                {
                    _services.Navigation.OpenLogin();
                }
                return Task.CompletedTask;
            }, true));
    }

    /// <summary>
    /// Reads the language setting on every call, so each string reflects the language at the moment
    /// its element is built.
    /// </summary>
    private string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);

    private async Task RenderAsync(CancellationToken token)
    {
        // Returns before any fetch when RequireSignIn reports no signed-in account.
        if (!_screen.RequireSignIn()) return;
        var account = _screen.AccountId;
        var response = await _services.Forum.GetManagementAsync(account, token);
        // Replaces the cache as a whole rather than merging into it.
        _allPosts = response.Posts;

        // Filter row: visibility segment + title search
        var filterRow = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var filterTray = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var filterButtons = new Dictionary<string, Button>();
        foreach (var (key, label) in new[]
        {
            ("all", T("All", "全部", "Todas")),
            ("public", T("Public", "公开", "Públicas")),
            ("friends", T("Friends", "仅好友", "Amigos")),
            ("private", T("Private", "仅自己", "Privadas"))
        })
        {
            // Each click handler keeps its own key for the chip it belongs to.
            var capturedKey = key;
            var btn = new Button
            {
                Content = label,
                Style = NativeForms.Style("ChipButtonStyle"),
                BorderThickness = new Thickness(0)
            };
            btn.Click += (_, _) =>
            {
                // The field is set first so that UpdateFilterStyles highlights the new chip and
                // RebuildList filters by it.
                _visibilityFilter = capturedKey;
                UpdateFilterStyles(filterButtons);
                RebuildList();
            };
            filterTray.Children.Add(btn);
            // The handlers read this dictionary only when clicked, by which time all four chips
            // have been added.
            filterButtons[key] = btn;
        }
        // The initial highlight follows the filter carried over from any previous render.
        UpdateFilterStyles(filterButtons);

        var filterTrayBorder = new Border
        {
            Style = NativeForms.Style("SegmentedTrayBorder"),
            Child = filterTray,
            VerticalAlignment = VerticalAlignment.Center
        };
        filterRow.Children.Add(filterTrayBorder);

        var searchBox = new TextBox
        {
            PlaceholderText = T("Filter by title…", "按标题筛选…", "Filtrar por título…"),
            Style = NativeForms.Style("SearchBoxStyle"),
            Text = _searchQuery,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Every text change rebuilds the whole list immediately.
        searchBox.TextChanged += (_, _) =>
        {
            _searchQuery = searchBox.Text;
            RebuildList();
        };
        // Column 1 has star width, so the search box fills the remaining space while the chip tray
        // keeps its natural width.
        Grid.SetColumn(searchBox, 1);
        filterRow.Children.Add(searchBox);

        _screen.Body.Children.Add(filterRow);

        _listContainer = new StackPanel { Spacing = 12 };
        _screen.Body.Children.Add(_listContainer);
        RebuildList();
    }

    private void UpdateFilterStyles(Dictionary<string, Button> buttons)
    {
        foreach (var (key, btn) in buttons)
        {
            // An exact ordinal comparison against the chip keys.
            var isSelected = key == _visibilityFilter;
            btn.Background = Brushes.Resource(isSelected ? "CardBrush" : "TransparentBrush");
            btn.Foreground = Brushes.Resource(isSelected ? "InkBrush" : "MutedBrush");
        }
    }

    private void RebuildList()
    {
        if (_listContainer is null) return;
        _listContainer.Children.Clear();

        // Trimming means a query of only spaces shows everything, and "  draft " matches titles
        // containing "draft".
        var query = _searchQuery.Trim();
        var filtered = _allPosts.Where(post =>
        {
            // The visibility test ignores case, so a post with "Public" passes the "public"
            // filter.
            if (_visibilityFilter != "all" && !string.Equals(post.Visibility, _visibilityFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            // Searches the English and Chinese titles joined by a space, so either language can
            // match. A null title concatenates as empty: En "Hello" with Zh null gives "Hello ",
            // which matches "hello".
            if (query.Length > 0 && !(post.Titles.En + " " + post.Titles.Zh).Contains(query, StringComparison.CurrentCultureIgnoreCase))
                return false;
            return true;
        }).ToArray();

        // A single card replaces the list both when there are no posts and when the filters
        // exclude all of them.
        if (filtered.Length == 0)
        {
            _listContainer.Children.Add(NativeForms.Card(
                T("No matching publications", "没有符合条件的内容", "No hay publicaciones coincidentes"),
                NativeForms.Text(
                    T("Publish a post or article, or clear the active filter.", "发布一条新帖子或长文，或者清除当前筛选条件。", "Publica una nota o artículo, o borra el filtro actual."),
                    "BodyMutedText")));
            return;
        }

        foreach (var post in filtered)
        {
            _listContainer.Children.Add(BuildPostCard(post));
        }
    }

    private UIElement BuildPostCard(ManagementPostDto post)
    {
        // Chinese users get the Chinese title first; every other language, Spanish included, gets
        // the English title first, falling back to the other and then a placeholder.
        var title = _services.Settings.Language == "zh"
            ? post.Titles.Zh ?? post.Titles.En ?? T("Untitled publication", "无标题内容", "Sin título")
            : post.Titles.En ?? post.Titles.Zh ?? T("Untitled publication", "无标题内容", "Sin título");
        var kindLabel = string.Equals(post.Kind, "article", StringComparison.OrdinalIgnoreCase)
            ? T("Article", "长文", "Artículo")
            : T("Post", "帖子", "Nota");
        // ["en","zh"] gives "EN + ZH"; an empty list shows "EN".
        var langLabel = post.Languages.Count > 0
            ? string.Join(" + ", post.Languages.Select(l => l.ToUpperInvariant()))
            : "EN";
        var meta = string.Join(" · ",
            Format.Date(post.CreatedAt, _services.Settings.Language),
            T($"{post.Counts.Like} likes", $"赞 {post.Counts.Like}", $"{post.Counts.Like} me gusta"),
            T($"{post.Counts.Comment} comments", $"评论 {post.Counts.Comment}", $"{post.Counts.Comment} comentarios"),
            T($"{post.Counts.View} views", $"阅读 {post.Counts.View}", $"{post.Counts.View} vistas"));

        // Visibility combo
        var visCombo = new ComboBox
        {
            CornerRadius = new CornerRadius(14),
            MinWidth = 128,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The handler checks this flag so that choosing the current visibility during setup sends
        // no request.
        var syncingVis = true;
        foreach (var (value, label) in new[]
        {
            ("public", T("Public", "公开", "Público")),
            ("friends", T("Friends only", "仅好友", "Solo amigos")),
            ("private", T("Only me", "仅自己", "Privado"))
        })
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            visCombo.Items.Add(item);
            // If the post's visibility is none of the three values, no item starts selected.
            if (string.Equals(post.Visibility, value, StringComparison.OrdinalIgnoreCase))
            {
                visCombo.SelectedItem = item;
            }
        }
        syncingVis = false;
        visCombo.SelectionChanged += async (_, _) =>
        {
            // Ignores changes with no selected item or with an item whose tag is not a string.
            if (syncingVis || visCombo.SelectedItem is not ComboBoxItem selected || selected.Tag is not string targetVis) return;
            await _screen.RunAsync(async (id, ct) =>
            {
                await _services.Forum.SetPostVisibilityAsync(id, post.Id, targetVis, ct);
                // The cached post is updated only after the server call completes, and the list is
                // not rebuilt, so a card that no longer matches the active filter stays until the
                // next rebuild.
                post.Visibility = targetVis;
                _screen.Status(T("Visibility updated.", "可见范围已更新。", "Visibilidad actualizada."));
            });
        };

        // Header row: pills + title
        var grid = new Grid { ColumnSpacing = 12 };
        // The title column takes the spare width and the combo keeps its natural width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badgeRow = NativeForms.Row(
            NativeForms.Pill(kindLabel, accent: post.Kind == "article"),
            NativeForms.Pill(langLabel));
        if (post.Pinned)
        {
            badgeRow.Children.Add(NativeForms.Pill(T("Pinned", "置顶", "Fijado"), accent: true));
        }
        var left = NativeForms.Stack(
            badgeRow,
            NativeForms.Text(title, "CardTitleText"),
            NativeForms.Text(meta, "MetaText"));
        grid.Children.Add(left);

        Grid.SetColumn(visCombo, 1);
        grid.Children.Add(visCombo);

        // Action buttons
        var actions = NativeForms.Row(
            NativeForms.Button(T("Open", "查看", "Abrir"), () => { _services.Navigation.OpenPost(post.Id); return Task.CompletedTask; }),
            NativeForms.Button(T("Edit", "编辑", "Editar"), () => { _services.Navigation.OpenCompose(post.Id, post.Kind, null); return Task.CompletedTask; }));

        if (post.CanAddLanguage)
        {
            // Picks the language to add: ["en"] gives "zh", ["zh"] gives "en", and a list with
            // neither gives "zh".
            var missingLang = post.Languages.Contains("zh") ? "en" : "zh";
            var addLabel = missingLang == "zh"
                ? T("+ Add Chinese version", "+ 添加中文版", "+ Añadir versión en chino")
                : T("+ Add English version", "+ 添加英文版", "+ Añadir versión en inglés");
            actions.Children.Add(NativeForms.Button(addLabel, () =>
            {
                _services.Navigation.OpenCompose(post.Id, post.Kind, missingLang);
                return Task.CompletedTask;
            }));
        }

        actions.Children.Add(NativeForms.Button(
            T("Delete", "删除", "Eliminar"),
            async () =>
            {
                var confirmed = await NativeForms.ConfirmAsync(
                    this,
                    T("Delete this publication?", "确认删除这条内容？", "¿Eliminar esta publicación?"),
                    title,
                    T("Delete", "确认删除", "Eliminar"),
                    T("Cancel", "取消", "Cancelar"));
                // Cancelling the dialog leaves the post untouched.
                if (!confirmed) return;
                await _screen.RunAsync(async (id, ct) =>
                {
                    // The cache and list change only when DeletePostAsync returns true; on false
                    // the card stays and no status is shown.
                    if (await _services.Forum.DeletePostAsync(id, post.Id, ct))
                    {
                        // Removes by Id, so the cached entry goes even if it is a different object
                        // from this card's post.
                        _allPosts.RemoveAll(p => p.Id == post.Id);
                        RebuildList();
                        _screen.Status(T("Publication deleted.", "内容已删除。", "Publicación eliminada."));
                    }
                });
            },
            false, danger: true));

        var content = NativeForms.Stack(grid, actions);

        // Wraps the header grid and the action row in the shared card border.
        return new Border
        {
            Style = NativeForms.Style("CardBorder"),
            Padding = new Thickness(20, 18, 20, 18),
            Child = content
        };
    }
}
