using Windows.Storage.Pickers;

namespace UnderFTP.App.Helpers;

/// <summary>
/// The system's file and folder pickers, owned by the main window. Each returns the chosen path,
/// or null when the user cancels.
/// </summary>
public static class FilePickers
{
    /// <summary>Offers files with the given extension, such as ".json", or all files for null.</summary>
    public static async Task<string?> PickFileAsync(string? extension = null)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(string.IsNullOrWhiteSpace(extension) ? "*" : extension);
        Own(picker);
        return (await picker.PickSingleFileAsync())?.Path;
    }

    public static async Task<string?> PickSaveFileAsync(string suggestedName, string extension)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = suggestedName };
        picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " file", [extension]);
        Own(picker);
        return (await picker.PickSaveFileAsync())?.Path;
    }

    public static async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add("*");
        Own(picker);
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>A desktop app's picker needs the window that owns it.</summary>
    private static void Own(object picker)
    {
        if (App.Shell is { } window)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        }
    }
}
