using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.ViewModels;

namespace UnderFTP.App.Helpers;

/// <summary>Picks the group or the site template for a row of the site tree.</summary>
public sealed partial class SiteRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? GroupTemplate { get; set; }
    public DataTemplate? SiteTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item) =>
        (item is TreeViewNode node ? node.Content : item) is SiteGroupViewModel ? GroupTemplate : SiteTemplate;

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}
