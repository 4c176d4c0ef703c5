/*
 * Shows a save dialog through KilnFileBrowser, using every extension from all FileTypeChoices as
 * one flat filter list and SuggestedFileName as the default name. It returns the first chosen path
 * as a StorageFile, or null when the dialog gives no path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Kiln.App;

public sealed class KilnFileSavePicker
{
    public string SuggestedFileName { get; set; } = "";

    public Dictionary<string, System.Collections.Generic.IList<string>> FileTypeChoices { get; } = new();

    public async Task<Windows.Storage.StorageFile?> PickSaveFileAsync()
    {
        string[]? targets = await KilnFileBrowser.Pick(
            folders: false, save: true, multiple: false, filters: FileTypeChoices.Values.SelectMany(v => v).ToList(),
            name: SuggestedFileName);
        if (targets == null || targets.Length == 0) return null;
        // GetFileFromPathAsync needs an existing file, so a new path first gets an empty file
        // written to it.
        if (!File.Exists(targets[0])) await File.WriteAllBytesAsync(targets[0], Array.Empty<byte>());
        return await Windows.Storage.StorageFile.GetFileFromPathAsync(targets[0]);
    }
}
