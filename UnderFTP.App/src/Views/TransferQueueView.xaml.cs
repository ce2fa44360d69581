/*
 * Shows a transfer queue panel bound to a view model and lets its details area collapse or expand.
 * SetCollapsed updates the details visibility and the toggle button's glyph, accessible name and
 * tooltip together, and the button click goes through it as a user action.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.ViewModels;
using Microsoft.UI.Xaml.Automation;

namespace UnderFTP.App.Views;

public sealed partial class TransferQueueView : UserControl
{
    private TransferQueueViewModel? _viewModel;
    private bool _isCollapsed;

    public TransferQueueView()
    {
        InitializeComponent();
    }

    public event EventHandler<bool>? CollapsedChanged;

    public TransferQueueViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            _viewModel = value;
            // Refreshes the compiled bindings so they read the new view model.
            Bindings.Update();
        }
    }

    public bool IsCollapsed => _isCollapsed;

    public void SetCollapsed(bool collapsed, bool fromUser)
    {
        // Setting the current state again does nothing, so no UI update or event happens.
        if (_isCollapsed == collapsed)
        {
            return;
        }

        _isCollapsed = collapsed;
        DetailsArea.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        CollapseGlyph.Glyph = collapsed ? "\uE70E" : "\uE70D";
        AutomationProperties.SetName(CollapseButton, collapsed ? "Expand transfers" : "Collapse transfers");
        ToolTipService.SetToolTip(CollapseButton, collapsed ? "Expand transfers" : "Collapse transfers");
        // Only user toggles raise CollapsedChanged; calls with fromUser false change the view
        // silently.
        if (fromUser)
        {
            CollapsedChanged?.Invoke(this, collapsed);
        }
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        SetCollapsed(!_isCollapsed, true);
    }
}
