using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace UnderFTP.App.ViewModels;

/// <summary>A collapsible "FOLDER"-style group of saved sites in the sidebar.</summary>
public sealed class SiteGroupViewModel : ObservableObject
{
    /// <summary>
    /// Groups start expanded, so every saved site is visible until the user collapses a folder.
    /// </summary>
    private bool _isExpanded = true;

    public SiteGroupViewModel(string name, IEnumerable<SiteItemViewModel> items)
    {
        Name = name;
        Items = new ObservableCollection<SiteItemViewModel>(items);
    }

    public string Name { get; }
    public ObservableCollection<SiteItemViewModel> Items { get; }

    /// <summary>"N site" / "N sites" caption chip.</summary>
    public string CountText => Items.Count == 1 ? "1 site" : $"{Items.Count} sites";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                // ChevronGlyph is computed from the field, so it needs its own change notice
                // whenever expansion actually flips.
                OnPropertyChanged(nameof(ChevronGlyph));
            }
        }
    }

    /// <summary>Segoe Fluent Icons chevron: down when expanded, right when collapsed.</summary>
    public string ChevronGlyph => _isExpanded ? "\uE70D" : "\uE76C";
}
