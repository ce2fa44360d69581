using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace UnderFTP.App.Helpers;

/// <summary>Dialogs take the theme that the main window's root shows.</summary>
public static class DialogTheme
{
    public static ElementTheme Current => App.Shell?.Content is FrameworkElement root ? root.RequestedTheme : ElementTheme.Default;

    public static void Apply(ContentDialog dialog) => dialog.RequestedTheme = Current;
}
