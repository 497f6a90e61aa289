/*
 * Holds the resource keys for the NC file strings. Each constant's value is its own name through
 * nameof, so NcFile_FileSaved holds "NcFile_FileSaved". Renaming a constant therefore changes the
 * key that is looked up, and the matching entry in every string dictionary must be renamed with
 * it.
 */
namespace HiNC_2025_win_desktop.Mission;

/// <summary>
/// Resource keys of the string dictionaries (Resources/Localization/Strings.*.xaml).
/// </summary>
public static class Translations
{
    public const string NcFile_SelectNCFile = nameof(NcFile_SelectNCFile);
    public const string NcFile_FileFilter = nameof(NcFile_FileFilter);
    public const string NcFile_FileNotFound = nameof(NcFile_FileNotFound);
    public const string NcFile_NotTextFile = nameof(NcFile_NotTextFile);
    public const string NcFile_LargeFileWarning = nameof(NcFile_LargeFileWarning);
    public const string NcFile_NCCodePreview = nameof(NcFile_NCCodePreview);
    public const string NcFile_NCCodeEditorWithLines = nameof(NcFile_NCCodeEditorWithLines);
    public const string NcFile_ErrorLoadingFile = nameof(NcFile_ErrorLoadingFile);
    public const string NcFile_FileSaved = nameof(NcFile_FileSaved);
    public const string NcFile_ErrorSavingFile = nameof(NcFile_ErrorSavingFile);
}
