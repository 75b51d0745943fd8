using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.Desktop.Services;

/// <summary>
/// File and folder pickers over the owner window's storage provider. The owner is looked up on
/// each call, because the main window exists only after the application has started; with no
/// owner every call answers as a cancelled dialog.
/// </summary>
public sealed class FileDialogService : IFileDialogService
{
    private readonly Func<Window?> _owner;

    public FileDialogService(Func<Window?> owner)
    {
        _owner = owner;
    }

    public async Task<string?> SaveFileAsync(string title, string suggestedFileName, string filterName, string filterPattern)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = [Filter(filterName, filterPattern)]
        });
        return file?.TryGetLocalPath();
    }

    public async Task<string?> OpenFileAsync(string title, string filterName, string filterPattern)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [Filter(filterName, filterPattern)]
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> OpenFolderAsync(string title)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// The pattern may hold several masks separated by ';', as in "*.mp4;*.mkv".
    /// </summary>
    private static FilePickerFileType Filter(string name, string pattern) => new(name)
    {
        Patterns = pattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    };
}
