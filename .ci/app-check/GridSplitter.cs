// Compile-check only: CommunityToolkit.WinUI.Controls.Sizers is not served for Linux, so the
// XAML that names its GridSplitter gets this shape of it here. It does nothing and never ships.
namespace CommunityToolkit.WinUI.Controls;

public partial class GridSplitter : Microsoft.UI.Xaml.Controls.Control
{
    public enum GridResizeBehavior { BasedOnAlignment, PreviousAndNext, PreviousAndCurrent, CurrentAndNext }
    public enum GridResizeDirection { Auto, Columns, Rows }
    public GridResizeBehavior ResizeBehavior { get; set; }
    public GridResizeDirection ResizeDirection { get; set; }
}
