/*
 * Asks the user for a file to save or open, or for a folder. Each call yields a path or null.
 */
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

public interface IFileDialogService
{
    Task<string?> SaveFileAsync(string title, string suggestedFileName, string filterName, string filterPattern);
    Task<string?> OpenFileAsync(string title, string filterName, string filterPattern);
    Task<string?> OpenFolderAsync(string title);
}
