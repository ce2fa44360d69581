/*
 * Carries a comparison result with its options; both default to empty values when not set.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

public sealed class ComparisonSelection
{
    public ComparisonResult Result { get; init; } = new(Array.Empty<ComparisonEntry>());
    public ComparisonOptions Options { get; init; } = new();
}
