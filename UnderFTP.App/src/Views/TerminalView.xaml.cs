/*
 * Hosts the UI for one terminal session. Buttons and input-box keys go to the view model.
 * TextChanged copies what the user types into InputText, and SynchronizeInput pushes view-model
 * changes from sending, history and clearing back into the box. A flag stops the box's own
 * TextChanged from echoing those writes back. A state change focuses the input when the session
 * connects and resyncs it when it disconnects.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.ViewModels;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace UnderFTP.App.Views;

public sealed partial class TerminalView : UserControl
{
    /// <summary>
    /// True only while SynchronizeInput writes to the box, so InputBox_TextChanged ignores that
    /// write.
    /// </summary>
    private bool _synchronizingInput;

    public TerminalView(TerminalSessionViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Removing the handler on unload keeps the view model's event from holding a reference to
        // this view.
        Unloaded += (_, _) => ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // A tab that is selected again loads its content again; removing first keeps it to one
        // subscription.
        Loaded += (_, _) =>
        {
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        };
    }

    public TerminalSessionViewModel ViewModel { get; }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TerminalSessionViewModel.State))
        {
            return;
        }

        if (ViewModel.State == SessionState.Connected)
        {
            InputBox.Focus(FocusState.Programmatic);
            return;
        }

        if (ViewModel.State == SessionState.Disconnected)
        {
            SynchronizeInput();
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ConnectAsync();

    private async void Disconnect_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.DisconnectAsync();

    /// <summary>
    /// Each step is awaited, so the disconnect finishes before the new connect starts.
    /// </summary>
    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.DisconnectAsync();
        await ViewModel.ConnectAsync();
    }

    private async void Interrupt_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.SendInterruptAsync();

    private void Clear_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ClearOutput();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SendInputAsync();
        InputBox.Focus(FocusState.Programmatic);
    }

    private async void InputBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Enter:
                // Handled is set before the await because after the await the key event has
                // already finished routing.
                e.Handled = true;
                await ViewModel.SendInputAsync();
                // Sending may change InputText, so the box is rewritten from the view model.
                SynchronizeInput();
                break;
            case VirtualKey.Up:
                e.Handled = true;
                ViewModel.HistoryPrevious();
                SynchronizeInput();
                break;
            case VirtualKey.Down:
                e.Handled = true;
                ViewModel.HistoryNext();
                SynchronizeInput();
                break;
            case VirtualKey.Escape:
                e.Handled = true;
                ViewModel.InputText = string.Empty;
                SynchronizeInput();
                break;
        }
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_synchronizingInput)
        {
            return;
        }

        // Only edits the user makes reach InputText here.
        ViewModel.InputText = InputBox.Text;
    }

    private void OutputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null Text counts as length 0, and then no selection is made.
        var length = OutputBox.Text?.Length ?? 0;
        if (length > 0)
        {
            // An empty selection at the end puts the caret after the newest output; for a length
            // of 120 this selects (120, 0).
            OutputBox.Select(length, 0);
        }
    }

    private void SynchronizeInput()
    {
        _synchronizingInput = true;
        try
        {
            if (InputBox.Text != ViewModel.InputText)
            {
                InputBox.Text = ViewModel.InputText;
            }

            // Puts the caret at the end of the text, so a recalled "ls -la" leaves it at 6.
            InputBox.SelectionStart = InputBox.Text?.Length ?? 0;
        }
        finally
        {
            // Clearing the flag in finally means typing still reaches the view model even if
            // setting Text throws.
            _synchronizingInput = false;
        }
    }
}
