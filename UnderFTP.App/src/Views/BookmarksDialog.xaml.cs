/*
 * Lists the bookmarks for one scope and lets the user delete them. A removal finds the bookmark by
 * the Guid in the clicked element's Tag. It deletes from the store first and drops the item from
 * the list only afterwards, so a store failure leaves the list unchanged and shows the error
 * message instead.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using UnderFTP.App.Helpers;
using UnderFTP.App.Services;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using Microsoft.UI.Xaml;

namespace UnderFTP.App.Views;

public sealed partial class BookmarksDialog : ContentDialog
{
    readonly IBookmarkStore _store;
    readonly ObservableCollection<Bookmark> _items;

    public BookmarksDialog(string scope, IBookmarkStore store, IReadOnlyList<Bookmark> bookmarks)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _items = new ObservableCollection<Bookmark>(bookmarks ?? Array.Empty<Bookmark>());
        InitializeComponent();
        DialogTheme.Apply(this);
        ScopeText.Text = scope;
        BookmarkList.ItemsSource = _items;
        UpdateEmptyState();
    }

    /// <summary>
    /// Shows either the empty-state text or the list, never both.
    /// </summary>
    void UpdateEmptyState()
    {
        var empty = _items.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        BookmarkList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Guid id }) return;
        var bookmark = _items.FirstOrDefault(item => item.Id == id);
        if (bookmark is null) return;
        try
        {
            await _store.DeleteAsync(id);
            _items.Remove(bookmark);
            UpdateEmptyState();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync("Could not remove bookmark", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Throws when the app's services aren't set up yet instead of returning null.
    /// </summary>
    static IUserInteraction Dialogs => App.Services?.Dialogs
        ?? throw new InvalidOperationException("Application services are not initialized.");
}
