/*
 * Provides a WPF panel that lets the user point a host-supplied CubeTreeFile at a .wct file, load
 * it, and reload it later. The host supplies the file object through GetterFunc, an optional
 * refresh step through UpdateByContentFunc, and optionally BaseDirectory for relative paths.
 * UpdateUI queues work on a LooseRunner and pushes the path text and the Reload button state to
 * the UI through the Dispatcher. The click handlers are async void, so each one catches and logs
 * its own exceptions instead of letting them escape.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.PathUtils;
using HiNC_2025_win_desktop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hi.WpfPlus;
using Microsoft.Win32;

namespace HiNC_2025_win_desktop.Geom
{
    /// <summary>
    /// Panel for editing and viewing MeshedGeom - Workpiece profile configuration.
    /// Similar to Fixture panel but for meshed cube tree geometries (.wct files).
    /// </summary>
    public partial class MeshedGeomPanel : UserControl
    {
        /// <summary>
        /// When this is set and the picked file lies under it, the file path is stored relative to
        /// it.
        /// </summary>
        public string BaseDirectory { get; set; }

        /// <summary>
        /// Function to get the CubeTreeFile object.
        /// </summary>
        public Func<CubeTreeFile> GetterFunc { get; set; }

        /// <summary>
        /// Function to update cube tree by content after the file is loaded.
        /// </summary>
        public Func<Task> UpdateByContentFunc { get; set; }

        /// <summary>
        /// The logger is resolved from the application service provider during construction, and
        /// GetRequiredService throws if no logger is registered.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<MeshedGeomPanel> _logger = App.ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MeshedGeomPanel>>();

        private readonly LooseRunner _looseRunner;

        public MeshedGeomPanel()
        {
            InitializeComponent();
            // The runner is created before UpdateUI needs it, and it uses the logger that is
            // already initialized. Because GetterFunc is usually still null at this point, the
            // first refresh shows an empty path and a disabled Reload button.
            this._looseRunner = new LooseRunner(_logger);
            UpdateUI();
        }

        public void UpdateUI()
        {
            _looseRunner.TryRun((ct) =>
            {
                // If the run is already cancelled, the UI is left as it was.
                if (ct.IsCancellationRequested)
                    return;

                var cubeTreeFile = GetterFunc?.Invoke();

                // Update UI on dispatcher thread
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FilePathTextBox.Text = cubeTreeFile?.SourceFile ?? string.Empty;
                    // Reload is enabled only under the same non-empty SourceFile condition that
                    // OnReloadClick checks.
                    ReloadButton.IsEnabled = !string.IsNullOrEmpty(cubeTreeFile?.SourceFile);
                }));
            });
        }

        private async void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Meshed Geometry Files (*.wct)|*.wct|All Files (*.*)|*.*",
                    Title = "Select Meshed Geometry File",
                };

                if (dialog.ShowDialog() == true)
                {
                    var filePath = dialog.FileName;
                    var cubeTreeFile = GetterFunc?.Invoke();
                    if (cubeTreeFile == null)
                        return;

                    // Example: with BaseDirectory D:\proj and a picked file D:\proj\geo\a.wct,
                    // SourceFile becomes geo\a.wct. A file outside D:\proj keeps its full path,
                    // and BaseDirectory is cleared.
                    if (!string.IsNullOrEmpty(BaseDirectory) &&
                        PathUtil.IsDescendant(filePath, BaseDirectory))
                    {
                        cubeTreeFile.BaseDirectory = BaseDirectory;
                        cubeTreeFile.SourceFile = Path.GetRelativePath(BaseDirectory, filePath);
                    }
                    else
                    {
                        cubeTreeFile.BaseDirectory = null;
                        cubeTreeFile.SourceFile = filePath;
                    }
                    // Both BaseDirectory and SourceFile are assigned before loading, so the load
                    // sees the new location. An exception from here skips the refresh and is
                    // logged by the catch below.
                    cubeTreeFile.LoadByFile();

                    if (UpdateByContentFunc != null)
                    {
                        await UpdateByContentFunc();
                    }

                    _logger.LogInformation("Successfully loaded file: " + dialog.FileName);
                    // Refreshes the path box and the Reload button state after the new path is
                    // stored.
                    UpdateUI();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        private async void OnReloadClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var cubeTreeFile = GetterFunc?.Invoke();
                // Without a source path there is nothing to reload, so the click does nothing.
                if (cubeTreeFile != null && !string.IsNullOrEmpty(cubeTreeFile.SourceFile))
                {
                    // Like Browse, Reload reads the file from SourceFile first.
                    cubeTreeFile.LoadByFile();

                    if (UpdateByContentFunc != null)
                    {
                        await UpdateByContentFunc();
                    }

                    _logger.LogInformation("Successfully reloaded file: " + cubeTreeFile.SourceFile);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // === Dispose ===
        public void Dispose()
        {
            // Releases the runner created in the constructor.
            _looseRunner?.Dispose();
        }
    }
}
