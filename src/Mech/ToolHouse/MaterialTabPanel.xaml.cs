/*
 * A WPF panel that shows and edits a milling cutter's shank, flute and coating materials.
 * Assigning MillingCutter copies the cutter's materials and coating layers into text boxes and a
 * bound collection through UpdateUI. The browse handlers open a file dialog and load the chosen
 * file through XFactory, relative to BaseDirectory, and write both the material and its relative
 * path back onto the cutter. Every successful edit then calls ClearCache on the cutter and raises
 * OnMaterialChanged. Coating layers live in two lists at once, the bound collection and the
 * cutter's CoatingLayerList, and adding or removing a layer edits both.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Milling.Cutters;
using Hi.Physics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Material tab panel for tool thermal calculation.
/// Displays and allows editing of shank material, flute material, and coating layers.
/// </summary>
public partial class MaterialTabPanel : UserControl, INotifyPropertyChanged
{
    // Fields
    private MillingCutter? _millingCutter;
    /// <summary>
    /// Resolved from App.ServiceProvider when the control is constructed, so the provider must
    /// already be built and must have a logger registered, or GetRequiredService throws.
    /// </summary>
    private readonly ILogger<MaterialTabPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<MaterialTabPanel>>();
    /// <summary>
    /// True only while UpdateUI runs. UpdateUI itself and the shank and flute handlers return early
    /// while it is set, so clicks that arrive during a refresh do nothing.
    /// </summary>
    private bool _isUpdating = false;

    // Collections
    private System.Collections.ObjectModel.ObservableCollection<ThermalLayer1D> _coatingLayers = new();

    // Events
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after a shank, flute or coating change has been applied and the cutter's cache
    /// cleared. Assigning a new MillingCutter does not raise it.
    /// </summary>
    public event Action? OnMaterialChanged;

    /// <summary>
    /// Base directory for resource files
    /// </summary>
    public string? BaseDirectory { get; set; }

    /// <summary>
    /// The milling cutter being edited
    /// </summary>
    public MillingCutter? MillingCutter
    {
        get => _millingCutter;
        set
        {
            // There is no equality check, so assigning the same cutter again still raises
            // PropertyChanged and rebuilds the whole UI.
            _millingCutter = value;
            OnPropertyChanged(nameof(MillingCutter));
            UpdateUI();
        }
    }

    public MaterialTabPanel()
    {
        InitializeComponent();
        _coatingLayers = new System.Collections.ObjectModel.ObservableCollection<ThermalLayer1D>();
        // Binding the list box to the observable collection means the add and remove handlers only
        // need to edit the collection for the list to update.
        CoatingLayersListBox.ItemsSource = _coatingLayers;
    }

    /// <summary>
    /// Update UI from MillingCutter
    /// </summary>
    private void UpdateUI()
    {
        // Guards against UpdateUI being entered again while it is already filling the controls.
        if (_isUpdating) return;

        try
        {
            _isUpdating = true;

            // The shank row is shown only for NotIntegral cutters. In Integral mode
            // LoadFluteMaterial copies the flute material onto the shank, so the shank has no
            // separate editor there.
            if (MillingCutter != null)
            {
                // Shank material visibility
                ShankMaterialGrid.Visibility = MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.NotIntegral ? Visibility.Visible : Visibility.Collapsed;

                // Shank material
                if (MillingCutter.ShankMaterial != null)
                {
                    ShankMaterialNameTextBox.Text = MillingCutter.ShankMaterial.Name;
                    ShankMaterialTooltip.Text = MillingCutter.ShankMaterial.Note;
                }
                else
                {
                    ShankMaterialNameTextBox.Text = "";
                    ShankMaterialTooltip.Text = "";
                }

                // Flute material
                if (MillingCutter.FluteMaterial != null)
                {
                    FluteMaterialNameTextBox.Text = MillingCutter.FluteMaterial.Name;
                    FluteMaterialTooltip.Text = MillingCutter.FluteMaterial.Note;
                }
                else
                {
                    FluteMaterialNameTextBox.Text = "";
                    FluteMaterialTooltip.Text = "";
                }

                // Coating layers
                _coatingLayers.Clear();
                // The collection is rebuilt from scratch on every refresh. ThermalLayer1D is a
                // reference type, so the collection holds the same layer objects as the cutter's
                // list. Edits to a layer through the panel therefore reach the cutter, and Remove
                // can find the same instance in both lists.
                if (MillingCutter.CoatingLayerList != null)
                {
                    foreach (var layer in MillingCutter.CoatingLayerList)
                    {
                        _coatingLayers.Add(layer);
                    }
                }
            }
            else
            {
                // Clear UI when no cutter is selected
                ShankMaterialNameTextBox.Text = "";
                ShankMaterialTooltip.Text = "";
                FluteMaterialNameTextBox.Text = "";
                FluteMaterialTooltip.Text = "";
                _coatingLayers.Clear();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed. The finally block still clears _isUpdating, so a
            // failed refresh does not leave every handler blocked.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    #region Shank Material Event Handlers

    /// <summary>
    /// The two shank browse handlers differ only in the starting folder. Both accept structure or
    /// cutter material files, since LoadShankMaterial reads either one as an IStructureMaterial.
    /// </summary>
    private void BrowseShankMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // When BaseDirectory is null the initial directory is an empty string, which leaves
            // the dialog to choose its own starting folder.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Shank Material",
                Filter = $"Structure Material (*.{StructureMaterial.XName})|*.{StructureMaterial.XName}|" +
                         $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                         "All Files (*.*)|*.*",
                InitialDirectory = BaseDirectory ?? ""
            };

            if (dialog.ShowDialog() == true)
            {
                LoadShankMaterial(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void BrowseShankResourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Shank Material from Resources",
                Filter = $"Structure Material (*.{StructureMaterial.XName})|*.{StructureMaterial.XName}|" +
                         $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                         "All Files (*.*)|*.*",
                InitialDirectory = GetResourceDirectory("StructureMaterial")
            };

            if (dialog.ShowDialog() == true)
            {
                LoadShankMaterial(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// The path is made relative to BaseDirectory first. That same relative path is used to load
    /// the file and is stored in ShankMaterialFile. If GenByFile throws, ShankMaterial and
    /// ShankMaterialFile keep their old values, the error is logged, and neither UpdateUI nor
    /// OnMaterialChanged runs.
    /// </summary>
    private void LoadShankMaterial(string filePath)
    {
        try
        {
            var progress = ActionProgress<object>.FromLogger(_logger);
            var relativePath = GetRelativePath(filePath);

            MillingCutter!.ShankMaterial = XFactory.GenByFile<IStructureMaterial>(
                BaseDirectory!,
                relativePath,
                progress,
                printConfiguration: true);

            MillingCutter.ShankMaterialFile = relativePath;
            // ClearCache runs before the UI refresh and the event, so listeners only see the
            // cutter after its cache has been cleared.
            MillingCutter.ClearCache();

            _logger.LogInformation("Loaded shank material: {Path}", relativePath);
            UpdateUI();
            OnMaterialChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Clears both the material and its file path, so the cutter keeps no reference to the old
    /// file.
    /// </summary>
    private void UnsetShankMaterialButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            MillingCutter.ShankMaterial = null;
            MillingCutter.ShankMaterialFile = null;
            MillingCutter.ClearCache();
            UpdateUI();
            OnMaterialChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    #endregion

    #region Flute Material Event Handlers

    /// <summary>
    /// Flute materials accept only the cutter material filter, and LoadFluteMaterial loads them as
    /// CutterMaterial.
    /// </summary>
    private void BrowseFluteMaterialButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Flute Material",
                Filter = $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|All Files (*.*)|*.*",
                InitialDirectory = BaseDirectory ?? ""
            };

            if (dialog.ShowDialog() == true)
            {
                LoadFluteMaterial(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void BrowseFluteResourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Flute Material from Resources",
                Filter = $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|All Files (*.*)|*.*",
                InitialDirectory = GetResourceDirectory("CutterMaterial")
            };

            if (dialog.ShowDialog() == true)
            {
                LoadFluteMaterial(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void LoadFluteMaterial(string filePath)
    {
        try
        {
            var progress = ActionProgress<object>.FromLogger(_logger);
            var relativePath = GetRelativePath(filePath);

            MillingCutter!.FluteMaterial = XFactory.GenByFile<CutterMaterial>(
                BaseDirectory!,
                relativePath,
                progress,
                printConfiguration: true);

            MillingCutter.FluteMaterialFile = relativePath;

            // In Integral mode the shank mirrors the flute: it gets the same material object and
            // the same relative path. For example, loading a flute file that resolves to "Mat/A"
            // sets both FluteMaterialFile and ShankMaterialFile to "Mat/A". This is why the hidden
            // shank row always matches the flute.
            if (MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Integral)
            {
                MillingCutter.ShankMaterial = MillingCutter.FluteMaterial;
                MillingCutter.ShankMaterialFile = MillingCutter.FluteMaterialFile;
            }

            MillingCutter.ClearCache();

            _logger.LogInformation("Loaded flute material: {Path}", relativePath);
            UpdateUI();
            OnMaterialChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void UnsetFluteMaterialButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            MillingCutter.FluteMaterial = null;
            MillingCutter.FluteMaterialFile = null;

            // Unsetting the flute of an integral cutter also unsets the mirrored shank, so the two
            // stay in sync.
            if (MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Integral)
            {
                MillingCutter.ShankMaterial = null;
                MillingCutter.ShankMaterialFile = null;
            }

            MillingCutter.ClearCache();
            UpdateUI();
            OnMaterialChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    #endregion

    #region Coating Material Event Handlers

    /// <summary>
    /// A new layer starts 1 µm thick with no material. It is appended to both the bound collection
    /// and the cutter's list, and the cutter's list is created first if it is null. UpdateUI is not
    /// called, because the bound collection already shows the new layer.
    /// </summary>
    private void AddCoatingButton_Click(object sender, RoutedEventArgs e)
    {
        if (MillingCutter == null) return;

        try
        {
            var newLayer = new ThermalLayer1D
            {
                Length_um = 1,
                Material = null
            };
            _coatingLayers.Add(newLayer);
            if (MillingCutter.CoatingLayerList == null)
            {
                MillingCutter.CoatingLayerList = new System.Collections.Generic.List<ThermalLayer1D>();
            }
            MillingCutter.CoatingLayerList.Add(newLayer);
            MillingCutter.ClearCache();
            OnMaterialChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void RemoveCoatingButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is also disabled without a selection (see
        // CoatingLayersListBox_SelectionChanged), but this guard covers clicks that arrive anyway.
        if (MillingCutter == null || CoatingLayersListBox.SelectedItem == null) return;

        try
        {
            var selectedLayer = CoatingLayersListBox.SelectedItem as ThermalLayer1D;
            if (selectedLayer != null)
            {
                _coatingLayers.Remove(selectedLayer);
                // The null-conditional call skips the cutter side when the cutter has no list. The
                // layer is still removed from the view.
                MillingCutter.CoatingLayerList?.Remove(selectedLayer);
                MillingCutter.ClearCache();
                OnMaterialChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void CoatingLayersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Remove is enabled only while a layer is selected.
        RemoveCoatingButton.IsEnabled = CoatingLayersListBox.SelectedItem != null;
    }

    private void BrowseCoatingMaterial_Click(object sender, RoutedEventArgs e)
    {
        // The layer to edit comes from the Tag of the menu item that raised the click. A sender
        // that is not a MenuItem, or whose Tag is not a ThermalLayer1D, is ignored.
        var menuItem = sender as MenuItem;
        var layer = menuItem?.Tag as ThermalLayer1D;
        if (layer == null) return;

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Coating Material",
                Filter = $"Coating Material (*.{CoatingMaterial.XName})|*.{CoatingMaterial.XName}|All Files (*.*)|*.*",
                InitialDirectory = BaseDirectory ?? ""
            };

            if (dialog.ShowDialog() == true)
            {
                LoadCoatingMaterial(layer, dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void BrowseCoatingResource_Click(object sender, RoutedEventArgs e)
    {
        var menuItem = sender as MenuItem;
        var layer = menuItem?.Tag as ThermalLayer1D;
        if (layer == null) return;

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Coating Material from Resources",
                Filter = $"Coating Material (*.{CoatingMaterial.XName})|*.{CoatingMaterial.XName}|All Files (*.*)|*.*",
                InitialDirectory = GetResourceDirectory("CoatingMaterial")
            };

            if (dialog.ShowDialog() == true)
            {
                LoadCoatingMaterial(layer, dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void LoadCoatingMaterial(ThermalLayer1D layer, string filePath)
    {
        try
        {
            var progress = ActionProgress<object>.FromLogger(_logger);
            var relativePath = GetRelativePath(filePath);

            // The loaded material replaces the layer's material in place. Both the collection and
            // the cutter's list hold this same object, so both see the change.
            layer.Material = XFactory.GenByFile<CoatingMaterial>(
                BaseDirectory!,
                relativePath,
                progress,
                printConfiguration: true);

            // Update layer thickness if preferred value available
            if (layer.Material is CoatingMaterial coatingMaterial && coatingMaterial.PreferedThickness_um > 0)
            {
                // The thickness is replaced only when the material's preferred thickness is
                // positive. A value of 0 keeps the layer's current thickness. The type pattern
                // also skips a null result.
                layer.Length_um = coatingMaterial.PreferedThickness_um;
            }

            // Refresh the list
            var index = _coatingLayers.IndexOf(layer);
            if (index >= 0)
            {
                // Assigning the same object back at its index raises a Replace notification.
                // Items.Refresh then regenerates the list box items, so the new material and
                // thickness are redrawn. If the layer is not in the collection (index -1), the
                // refresh is skipped.
                _coatingLayers[index] = layer;
                CoatingLayersListBox.Items.Refresh();
            }

            MillingCutter!.ClearCache();
            OnMaterialChanged?.Invoke();

            _logger.LogInformation("Loaded coating material: {Path}", relativePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Checks folders in a fixed order: the application's Resource/subFolder, then
    /// BaseDirectory/Resource/subFolder. If neither exists it returns the application base
    /// directory. For example, "CutterMaterial" returns &lt;app&gt;/Resource/CutterMaterial when
    /// that folder exists.
    /// </summary>
    private string GetResourceDirectory(string subFolder)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var resourceDir = System.IO.Path.Combine(baseDir, "Resource", subFolder);

        if (System.IO.Directory.Exists(resourceDir))
            return resourceDir;

        // Fallback to base directory
        if (!string.IsNullOrEmpty(BaseDirectory))
        {
            resourceDir = System.IO.Path.Combine(BaseDirectory, "Resource", subFolder);
            if (System.IO.Directory.Exists(resourceDir))
                return resourceDir;
        }

        return baseDir;
    }

    /// <summary>
    /// Converts dialog results into the form stored on the cutter. With BaseDirectory C:\Proj, the
    /// path C:\Proj\Mat\a.x becomes Mat\a.x, and a file outside the base gives a path starting with
    /// "..". When BaseDirectory is empty, or the conversion throws, the full path is returned
    /// unchanged.
    /// </summary>
    private string GetRelativePath(string fullPath)
    {
        if (string.IsNullOrEmpty(BaseDirectory))
            return fullPath;

        try
        {
            return System.IO.Path.GetRelativePath(BaseDirectory, fullPath);
        }
        catch
        {
            return fullPath;
        }
    }

    #endregion

    #region INotifyPropertyChanged

    /// <summary>
    /// In this class it is raised only for MillingCutter.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
