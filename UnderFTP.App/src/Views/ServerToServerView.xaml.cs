/*
 * Code-behind for a two-pane view that copies entries between two remote servers. Both pane
 * browsers are initialized with the same session view model, one as source and one as destination.
 * Buttons forward to that view model, and either transfer direction goes through one helper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

public sealed partial class ServerToServerView : UserControl
{
    public ServerToServerView(ServerToServerSessionViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        SourceBrowser.Initialize(viewModel, viewModel.Source, isSource: true);
        DestinationBrowser.Initialize(viewModel, viewModel.Destination, isSource: false);
    }

    public ServerToServerSessionViewModel ViewModel { get; }

    private async void Connect_Click(object sender, RoutedEventArgs e) => await ViewModel.ConnectAsync();

    private async void Disconnect_Click(object sender, RoutedEventArgs e) => await ViewModel.DisconnectAsync();

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // Disconnect is awaited fully before connecting again, so the two calls never overlap.
        await ViewModel.DisconnectAsync();
        await ViewModel.ConnectAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshAsync();

    private async void TransferRight_Click(object sender, RoutedEventArgs e)
    {
        await TransferAsync(ViewModel.Source, ViewModel.Destination);
    }

    private async void TransferLeft_Click(object sender, RoutedEventArgs e)
    {
        await TransferAsync(ViewModel.Destination, ViewModel.Source);
    }

    /// <summary>
    /// Sends nothing while disconnected; otherwise the selection wins, and with no selection the
    /// whole pane listing is sent.
    /// </summary>
    private async Task TransferAsync(RemotePaneViewModel from, RemotePaneViewModel to)
    {
        if (!ViewModel.IsConnected)
        {
            return;
        }

        var selected = from.SelectedItems.ToList();
        if (selected.Count > 0)
        {
            await ViewModel.TransferAsync(from, to, selected);
            return;
        }

        // A listing of ".", ".." and "a.txt" sends only "a.txt"; a listing of just "." and ".."
        // sends nothing.
        var all = from.Entries.Where(e => e.Name is not "." and not "..").ToList();
        if (all.Count == 0)
        {
            return;
        }

        await ViewModel.TransferAsync(from, to, all);
    }
}
