/*
 * Shows and edits the NC program file named by an NcFileCommand data context, with autosave. A
 * path arrives from the data context on load, from the path text box or from the browse dialog;
 * GetAbsolutePath resolves it against BaseDirectory or the current directory, and LoadFile checks
 * it, reads it and fills the editor. The editor is an AvalonEdit TextEditor built by reflection
 * and driven through dynamic, or a fallback TextBox if that fails; SetEditorContent,
 * GetEditorContent and SetEditorReadOnly hide which one is in use. User edits set
 * _hasUnsavedChanges and restart a two-second timer; the tick, unloading or loading another file
 * calls SaveFile, which overwrites the current file. _isUpdatingContent keeps programmatic text
 * changes from counting as edits.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hi.Common.PathUtils;
using Hi.ShellCommands;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mission;

public partial class NcFileCommandPanel : UserControl
{
    #region Events

    /// <summary>
    /// Notifies the parent panel that the header/title should be refreshed
    /// (i.e. the NC file path changed).
    /// </summary>
    public event EventHandler? TitleChanged;

    #endregion

    #region Private Data

    /// <summary>
    /// Resolved from the application's service provider as the field is initialized, so the
    /// provider must be built before any panel is constructed.
    /// </summary>
    private readonly ILogger<NcFileCommandPanel> _logger =
        App.ServiceProvider.GetRequiredService<ILogger<NcFileCommandPanel>>();

    /// <summary>
    /// True only while LoadFile runs. The editor and path-box handlers check it, so assigning text
    /// in code is not taken as a user edit or a new path.
    /// </summary>
    private bool _isUpdatingContent;
    /// <summary>
    /// Set by the editor text handlers and cleared by a successful SaveFile or by LoadFile. It is
    /// checked on the timer tick, on unload and before another file is loaded.
    /// </summary>
    private bool       _hasUnsavedChanges;
    private DispatcherTimer? _autoSaveTimer;
    /// <summary>
    /// Absolute path last passed to LoadFile. It is set even when that file is missing or not text;
    /// SaveFile writes only while the file exists.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Typed as object because the editor type is found only at runtime. Every member access goes
    /// through dynamic.
    /// </summary>
    private object?    _avalonEditor;
    private bool       _useAvalonEdit;
    /// <summary>
    /// Not assigned by the constructor, so it stays null until set. GetProjectDirectory treats null
    /// or empty as unset.
    /// </summary>
    private string _baseDirectory;
    #endregion

    #region Public Properties

    /// <summary>
    /// Base directory for resolving relative file paths.
    /// Set this to the mission/project directory.
    /// </summary>
    public string BaseDirectory
    {
        get => _baseDirectory;
        set => _baseDirectory = value;
    }

    #endregion

    #region Constructor

    public NcFileCommandPanel()
    {
        InitializeComponent();

        // Try to create AvalonEdit editor
        try
        {
            // Create AvalonEdit TextEditor instance
            var avalonEditType = Type.GetType("ICSharpCode.AvalonEdit.TextEditor, ICSharpCode.AvalonEdit");
            // A null type leaves _useAvalonEdit false, so the fallback TextBox is shown.
            if (avalonEditType != null)
            {
                // Properties are set through dynamic, so no compile-time reference is needed. A
                // RuntimeBinderException from a missing member ends up in the catch below.
                _avalonEditor = Activator.CreateInstance(avalonEditType);
                
                // Set properties using dynamic
                ((dynamic)_avalonEditor).FontFamily = new System.Windows.Media.FontFamily("Consolas");
                ((dynamic)_avalonEditor).FontSize = 12;
                ((dynamic)_avalonEditor).ShowLineNumbers = true;
                ((dynamic)_avalonEditor).IsReadOnly = false;
                ((dynamic)_avalonEditor).VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                ((dynamic)_avalonEditor).HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                
                // Attach TextChanged event to AvalonEdit
                var textChangedEvent = avalonEditType.GetEvent("TextChanged");
                if (textChangedEvent != null)
                {
                    // The handler's (object?, EventArgs) signature matches EventHandler, which
                    // lets it be attached by reflection.
                    EventHandler handler = NcCodeEditor_TextChanged;
                    textChangedEvent.AddEventHandler(_avalonEditor, handler);
                }
                
                // Set AvalonEdit as content
                EditorContentPresenter.Content = _avalonEditor;
                // Set only after every step above has succeeded, so a failure part-way keeps the
                // fallback.
                _useAvalonEdit = true;
            }
        }
        catch
        {
            // Any failure while building the editor leaves the fallback TextBox in use.
            _useAvalonEdit = false;
        }
        
        // If AvalonEdit not available, use fallback TextBox
        if (!_useAvalonEdit)
        {
            EditorContentPresenter.Visibility = Visibility.Collapsed;
            FallbackTextBox.Visibility = Visibility.Visible;
        }

        // Initialize auto-save timer (save after 2 seconds of inactivity)
        _autoSaveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _autoSaveTimer.Tick += AutoSaveTimer_Tick;
        
        // Handle visibility changes to load/save
        this.Loaded += NcFileCommandPanel_Loaded;
        this.Unloaded += NcFileCommandPanel_Unloaded;
    }

    /// <summary>
    /// Loads the file named by the bound command, resolved to an absolute path. Nothing loads if
    /// the DataContext is not an NcFileCommand or its path is empty. LoadFile saves pending edits
    /// first, so a repeated Loaded event keeps them.
    /// </summary>
    private void NcFileCommandPanel_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is NcFileCommand ncCommand)
        {
            if (!string.IsNullOrEmpty(ncCommand.NcFile))
            {
                string absolutePath = GetAbsolutePath(ncCommand.NcFile);
                LoadFile(absolutePath);
            }
        }
    }

    /// <summary>
    /// Pending edits are written before the timer stops, so a panel removed within the two-second
    /// window still saves them.
    /// </summary>
    private void NcFileCommandPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        // Save any unsaved changes before closing
        if (_hasUnsavedChanges)
        {
            SaveFile();
        }
        _autoSaveTimer.Stop();
    }

    #endregion

        #region Event Handlers

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Application.Current.FindResource(nameof(Translations.NcFile_SelectNCFile)) as string,
                Filter = Application.Current.FindResource(nameof(Translations.NcFile_FileFilter)) as string,
                FilterIndex = 1
            };

            if (DataContext is NcFileCommand ncCommand)
            {
                // Falls back to the project directory when the stored file does not exist. The
                // dialog's InitialDirectory is set only if the folder exists.
                string initialDir = GetProjectDirectory();
                // The stored path may be relative to the project directory, so it is resolved first.
                string currentPath = GetAbsolutePath(ncCommand.NcFile);
                if (!string.IsNullOrEmpty(ncCommand.NcFile) && File.Exists(currentPath))
                {
                    initialDir = Path.GetDirectoryName(currentPath);
                }
                if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                {
                    dialog.InitialDirectory = initialDir;
                }
            }

            // The DataContext is checked again after the modal dialog returns.
            if (dialog.ShowDialog() == true && DataContext is NcFileCommand command)
            {
                string selectedPath = dialog.FileName;
                string projectDir = GetProjectDirectory();
                
                // Only a file inside the project folder is stored relative to it.
                if (!string.IsNullOrEmpty(projectDir) && 
                    PathUtil.IsDescendant(selectedPath, projectDir))
                {
                    // The trailing separator makes MakeRelativeUri treat the project directory as
                    // a folder; otherwise its last segment would be taken as a file name. Example:
                    // project C:\Proj and file C:\Proj\nc\a b.nc give "nc/a%20b.nc", which becomes
                    // "nc\a%20b.nc" and then "nc\a b.nc".
                    Uri baseUri = new(projectDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                    Uri fileUri = new(selectedPath);
                    string relativePath = baseUri.MakeRelativeUri(fileUri).ToString();
                    relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
                    relativePath = Uri.UnescapeDataString(relativePath);
                    command.NcFile = relativePath;
                }
                else
                {
                    command.NcFile = selectedPath;
                }

                // Refresh the text box from the updated path
                NcFileTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                // Gets the absolute path the dialog returned. Edits pending for the previous file
                // are saved to that file before the new one is shown.
                LoadFile(selectedPath);
                // Notify the parent panel that the title (NC file path) changed
                TitleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"Error selecting file: {ex.Message}", true);
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Gets the project/mission directory.
    /// Uses the BaseDirectory property if set, otherwise the current directory.
    /// </summary>
    private string GetProjectDirectory()
    {
        // If BaseDirectory is explicitly set, use it
        if (!string.IsNullOrEmpty(BaseDirectory))
        {
            // An explicitly set BaseDirectory wins; otherwise the process's current directory is
            // used.
            return BaseDirectory;
        }

        // Fallback: use current directory
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Resolves relative path to absolute path based on project directory.
    /// </summary>
    private string GetAbsolutePath(string relativePath)
    {
        // An empty path maps to an empty string, which File.Exists reports as missing.
        if (string.IsNullOrEmpty(relativePath))
        {
            return string.Empty;
        }

        // Already absolute path
        if (Path.IsPathRooted(relativePath))
        {
            // Any rooted path, including drive-relative forms such as "\nc\a.nc", is returned
            // unchanged.
            return relativePath;
        }

        // Convert relative to absolute using project directory
        string projectDir = GetProjectDirectory();
        if (!string.IsNullOrEmpty(projectDir))
        {
            // Example: project D:\Missions\M1 and "nc\part.nc" give D:\Missions\M1\nc\part.nc.
            return Path.Combine(projectDir, relativePath);
        }

        // Last resort: use current directory
        return Path.Combine(Environment.CurrentDirectory, relativePath);
    }

    /// <summary>
    /// A typed path is loaded only once it resolves to an existing file, so partial paths typed
    /// along the way load nothing. TitleChanged is raised on every non-programmatic change, even
    /// when no file matches.
    /// </summary>
    private void NcFileTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isUpdatingContent)
        {
            string relativePath = NcFileTextBox.Text;
            if (!string.IsNullOrEmpty(relativePath))
            {
                string absolutePath = GetAbsolutePath(relativePath);
                if (File.Exists(absolutePath))
                {
                    LoadFile(absolutePath);
                }
            }
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    #endregion

    #region File Operations

    private void LoadFile(string filePath)
    {
        try
        {
            // Set before anything touches the editor, so SetEditorContent below does not raise an
            // edit or restart the autosave timer.
            _isUpdatingContent = true;
            // Pending edits belong to the file shown so far, so they are saved to it first; what
            // cannot be saved is never written into the file loaded now.
            if (_hasUnsavedChanges) SaveFile();
            _hasUnsavedChanges = false;
            // Recorded before the checks, so later saves target this path. SaveFile skips it while
            // the file does not exist.
            _currentFilePath = filePath;

            // Check if file exists
            if (!File.Exists(filePath))
            {
                string messageTemplate = Application.Current.FindResource(nameof(Translations.NcFile_FileNotFound)) as string;
                ShowMessage(string.Format(messageTemplate, filePath), true);
                SetEditorContent(string.Empty);
                // The emptied editor is disabled, so no edit can be made against a missing or
                // binary file.
                EditorGroupBox.IsEnabled = false;
                return;
            }

            // Check if file is text file
            if (!IsTextFile(filePath))
            {
                string message = Application.Current.FindResource(nameof(Translations.NcFile_NotTextFile)) as string;
                ShowMessage(message, true);
                SetEditorContent(string.Empty);
                EditorGroupBox.IsEnabled = false;
                return;
            }

            // Load file content
            string[] allLines = File.ReadAllLines(filePath);
            // Example: a 25,000-line file shows its first 20,000 lines. The warning is formatted
            // with (25000, 20000) and the header with 20000. Read-only mode stops edits, so the
            // truncated text is never autosaved over the full file.
            const int maxLines = 20000;

            if (allLines.Length > maxLines)
            {
                string warningTemplate = Application.Current.FindResource(nameof(Translations.NcFile_LargeFileWarning)) as string;
                ShowMessage(string.Format(warningTemplate, allLines.Length, maxLines), true);
                
                string truncatedContent = string.Join(Environment.NewLine, allLines.Take(maxLines));
                SetEditorContent(truncatedContent);
                SetEditorReadOnly(true);
                string headerTemplate = Application.Current.FindResource(nameof(Translations.NcFile_NCCodePreview)) as string;
                EditorGroupBox.Header = string.Format(headerTemplate, maxLines);
                EditorGroupBox.IsEnabled = true;
            }
            else
            {
                // Lines are rejoined with Environment.NewLine, so a saved file gets those line
                // breaks. A final line break in the original is not kept, because ReadAllLines on
                // "a\r\n" yields just "a".
                string content = string.Join(Environment.NewLine, allLines);
                SetEditorContent(content);
                SetEditorReadOnly(false);
                string headerTemplate = Application.Current.FindResource(nameof(Translations.NcFile_NCCodeEditorWithLines)) as string;
                EditorGroupBox.Header = string.Format(headerTemplate, allLines.Length);
                EditorGroupBox.IsEnabled = true;
                // An earlier warning or error is cleared only on this normal path.
                HideMessage();
            }

            _hasUnsavedChanges = false;
        }
        catch (Exception ex)
        {
            string messageTemplate = Application.Current.FindResource(nameof(Translations.NcFile_ErrorLoadingFile)) as string;
            ShowMessage(string.Format(messageTemplate, ex.Message), true);
            _logger.LogError(ex, "{Message}", ex.Message);
            // The earlier file's text is not left in the editor under this file's path.
            SetEditorContent(string.Empty);
            EditorGroupBox.IsEnabled = false;
        }
        finally
        {
            _isUpdatingContent = false;
        }
    }

    /// <summary>
    /// A known extension is accepted without reading the file; the comparison ignores case, so
    /// ".NC" matches. Any other file is read, and a zero byte in its first 512 bytes marks it as
    /// binary. An empty file reads 0 bytes and counts as text. Any exception makes it count as not
    /// text.
    /// </summary>
    private bool IsTextFile(string filePath)
    {
        try
        {
            string extension = Path.GetExtension(filePath).ToLower();
            string[] textExtensions = { ".nc", ".cnc", ".txt", ".h", ".mpf", ".ptp", ".tap", ".ngc", ".gcode" };
            
            if (textExtensions.Contains(extension))
            {
                return true;
            }

            // Check for binary content
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[512];
                int bytesRead = fs.Read(buffer, 0, buffer.Length);
                
                for (int i = 0; i < bytesRead; i++)
                {
                    if (buffer[i] == 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes to whichever editor the constructor chose; SetEditorReadOnly and GetEditorContent use
    /// the same check.
    /// </summary>
    private void SetEditorContent(string content)
    {
        if (_useAvalonEdit && _avalonEditor != null)
        {
            ((dynamic)_avalonEditor).Text = content;
        }
        else
        {
            FallbackTextBox.Text = content;
        }
    }

    private string GetEditorContent()
    {
        if (_useAvalonEdit && _avalonEditor != null)
        {
            // The dynamic result is converted to string on return.
            return ((dynamic)_avalonEditor).Text;
        }
        else
        {
            return FallbackTextBox.Text;
        }
    }

    private void SetEditorReadOnly(bool isReadOnly)
    {
        if (_useAvalonEdit && _avalonEditor != null)
        {
            ((dynamic)_avalonEditor).IsReadOnly = isReadOnly;
        }
        else
        {
            FallbackTextBox.IsReadOnly = isReadOnly;
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the two-second interval, so the save comes two seconds after
    /// the last keystroke. With no current file path, edits are never flagged.
    /// </summary>
    private void NcCodeEditor_TextChanged(object? sender, EventArgs e)
    {
        if (!_isUpdatingContent && !string.IsNullOrEmpty(_currentFilePath))
        {
            _hasUnsavedChanges = true;
            _autoSaveTimer!.Stop();
            _autoSaveTimer.Start();
        }
    }

    /// <summary>
    /// Same logic as NcCodeEditor_TextChanged, for when the fallback TextBox is the editor.
    /// </summary>
    private void FallbackTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isUpdatingContent && !string.IsNullOrEmpty(_currentFilePath))
        {
            _hasUnsavedChanges = true;
            _autoSaveTimer!.Stop();
            _autoSaveTimer.Start();
        }
    }

    private void AutoSaveTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first, so each burst of edits saves once rather than every two seconds.
        _autoSaveTimer!.Stop();
        if (_hasUnsavedChanges)
        {
            SaveFile();
        }
    }

    /// <summary>
    /// Overwrites the whole file with the editor text, and only while the file still exists. If it
    /// has been deleted, nothing is recreated and _hasUnsavedChanges stays true. After a save, a
    /// one-shot timer hides the confirmation after two seconds.
    /// </summary>
    private void SaveFile()
    {
        try
        {
            if (!string.IsNullOrEmpty(_currentFilePath) && File.Exists(_currentFilePath))
            {
                File.WriteAllText(_currentFilePath, GetEditorContent());
                _hasUnsavedChanges = false;
                
                string message = Application.Current.FindResource(nameof(Translations.NcFile_FileSaved)) as string;
                ShowMessage(message, false);
                // Notify parent so the panel header refreshes
                TitleChanged?.Invoke(this, EventArgs.Empty);

                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    HideMessage();
                };
                timer.Start();
            }
        }
        catch (Exception ex)
        {
            string messageTemplate = Application.Current.FindResource(nameof(Translations.NcFile_ErrorSavingFile)) as string;
            ShowMessage(string.Format(messageTemplate, ex.Message), true);
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Errors show pink on red, other messages yellow on orange. The message stays until
    /// HideMessage is called.
    /// </summary>
    private void ShowMessage(string message, bool isError)
    {
        MessageTextBlock.Text = message;
        MessageBorder.Background = isError ? System.Windows.Media.Brushes.LightPink : System.Windows.Media.Brushes.LightYellow;
        MessageBorder.BorderBrush = isError ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Orange;
        MessageBorder.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageBorder.Visibility = Visibility.Collapsed;
    }

    #endregion
}
