/*
 * A WPF panel that edits a milling cutter's physical properties: integral or insert mode, shank
 * mass and whether it is set automatically, hone radius and relief angle. It also shows the
 * minimum uncut chip thickness computed from the workpiece cutting parameters. Assigning
 * MillingCutter raises PropertyChanged and refreshes the controls through UpdateUI. UpdateUI sets
 * _isUpdating so the handlers triggered by its own writes return early. Each handler writes the
 * edit straight into the cutter, calls ClearCache, then raises OnPropertyChangedEvent; a mode
 * change also raises OnIntegralModeChanged.
 */
using Hi.MachiningProcs;
using Hi.Milling.Cutters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class PropertyTabPanel : UserControl, INotifyPropertyChanged
{
  private readonly ILogger<PropertyTabPanel> _logger = App.ServiceProvider
    .GetRequiredService<ILogger<PropertyTabPanel>>();

  private MillingCutter? _millingCutter;
  /// <summary>
  /// True only while UpdateUI fills the controls; every handler checks it first.
  /// </summary>
  private bool _isUpdating;

  /// <summary>
  /// Raised only for the MillingCutter property itself; edits to the cutter's fields are signalled
  /// through OnPropertyChangedEvent instead.
  /// </summary>
  public event PropertyChangedEventHandler? PropertyChanged;

  public event Action? OnPropertyChangedEvent;

  // 刀具型态改变事件
  public event Action? OnIntegralModeChanged;

  public MillingCutter? MillingCutter
  {
    get => _millingCutter;
    set
    {
      _millingCutter = value;
      // Listeners are notified before the controls are refreshed.
      OnPropertyChangedInternal(nameof(MillingCutter));
      UpdateUI();
    }
  }

  public LocalProjectService LocalProjectService { get; }
  public MachiningProject? MachiningProject => LocalProjectService?.MachiningProject;

  public PropertyTabPanel()
  {
    LocalProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
    InitializeComponent();
    UpdateMinCuttingThickness();
  }

  private void UpdateUI()
  {
    if (_isUpdating) return;
    try
    {
      _isUpdating = true;

      if (MillingCutter != null)
      {
        // Integral Mode（使用 MillingCutter.IntegralMode）
        IntegralModeComboBox.SelectedIndex = MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Insert ? 1 : 0;
        // Insert mode labels the mass as shank mass, any other mode as cutter mass; either way the
        // box shows ShankMass_g.
        MassLabel.Text = MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Insert
          ? GetResource("MillingCutter_ShankMass")
          : GetResource("MillingCutter_CutterMass");
        MassTextBox.Text = MillingCutter.ShankMass_g.ToString("G4");

        // Auto Update Mass
        AutoUpdateMassCheckBox.IsChecked = MillingCutter.ShankMassAssignmentMode == MillingCutter.MassAssignmentMode.Auto;
        // In Auto mode the mass box is read-only and grayed, so only the guessed value applies.
        MassTextBox.IsReadOnly = AutoUpdateMassCheckBox.IsChecked ?? false;
        MassTextBox.Background = (AutoUpdateMassCheckBox.IsChecked ?? false) ? Brushes.LightGray : Brushes.White;

        // Hone Radius
        HoneRadiusTextBox.Text = MillingCutter.HoneRadius_um.ToString("G4");

        // Relief Angle
        ReliefAngleTextBox.Text = MillingCutter.ReliefAngle_deg.ToString("G4");

        // Min Cutting Thickness
        UpdateMinCuttingThickness();
      }
      else
      {
        // Index -1 clears the selection; the guard stops the emptied boxes and the unchecked box
        // from writing back into a cutter.
        IntegralModeComboBox.SelectedIndex = -1;
        MassTextBox.Text = "";
        HoneRadiusTextBox.Text = "";
        ReliefAngleTextBox.Text = "";
        MinCuttingThicknessTextBox.Text = "";
        MinCuttingThicknessNoteTextBlock.Text = "";
        AutoUpdateMassCheckBox.IsChecked = false;
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
    finally
    {
      _isUpdating = false;
    }
  }

  /// <summary>
  /// Shows the thickness in micrometres and names the cutting parameter it came from; without a
  /// cutter or cutting parameters, both fields are emptied.
  /// </summary>
  private void UpdateMinCuttingThickness()
  {
    if (MillingCutter != null)
    {
      var cuttingPara = LocalProjectService?.Workpiece?.CuttingPara;
      if (cuttingPara != null)
      {
        double minThickness = MillingCutter.GetMinimumUncutChipThickness_um(cuttingPara);
        MinCuttingThicknessTextBox.Text = minThickness.ToString("G4");
        // Falls back to "Unknown" when the parameter's Name is null.
        string cpName = ((Hi.Common.INameNote)cuttingPara)?.Name ?? "Unknown";
        MinCuttingThicknessNoteTextBlock.Text = string.Format(GetResource("MillingCutter_MinCuttingThicknessNote") ?? "Depends on Workpiece Cutting Parameter: {0}", cpName);
      }
      else
      {
        MinCuttingThicknessTextBox.Text = "";
        MinCuttingThicknessNoteTextBlock.Text = "";
      }
    }
    else
    {
      MinCuttingThicknessTextBox.Text = "";
      MinCuttingThicknessNoteTextBlock.Text = "";
    }
  }

  #region Event Handlers

  /// <summary>
  /// Index 1 means Insert and any other index means Integral. Insert raises InsertNum from 0 to 1,
  /// while Integral resets it to 0.
  /// </summary>
  private void IntegralModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_isUpdating || MillingCutter == null) return;
    try
    {
      if (IntegralModeComboBox.SelectedIndex == 1)
      {
        if (MillingCutter.InsertNum == 0) MillingCutter.InsertNum = 1;
        MillingCutter.IntegralMode = MillingCutter.IntegralModeEnum.Insert;
      }
      else
      {
        MillingCutter.InsertNum = 0;
        MillingCutter.IntegralMode = MillingCutter.IntegralModeEnum.Integral;
      }
      MassLabel.Text = MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Insert
        ? GetResource("MillingCutter_ShankMass")
        : GetResource("MillingCutter_CutterMass");
      // The cache is cleared after the cutter changes and before listeners are told, so they see
      // the new state.
      MillingCutter.ClearCache();
      OnIntegralModeChanged?.Invoke();
      OnPropertyChangedEvent?.Invoke();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void MassTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || MillingCutter == null) return;
    try
    {
      // Unparsable text is ignored and the cutter keeps its previous mass.
      if (double.TryParse(MassTextBox.Text, out double value))
      {
        MillingCutter.ShankMass_g = value;
        MillingCutter.ClearCache();
        OnPropertyChangedEvent?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void AutoUpdateMassCheckBox_Click(object sender, RoutedEventArgs e)
  {
    if (_isUpdating || MillingCutter == null) return;
    try
    {
      // Turning Auto on replaces the mass with GetGuessShankMass_g; turning it off keeps the
      // current mass and only switches the mode.
      bool isAuto = AutoUpdateMassCheckBox.IsChecked ?? false;

      if (isAuto)
      {
        // 开启 Auto：切换到 Auto 模式
        MillingCutter.ShankMassAssignmentMode = MillingCutter.MassAssignmentMode.Auto;
        MillingCutter.ShankMass_g = MillingCutter.GetGuessShankMass_g();
      }
      else
      {
        // 关闭 Auto：切换到 Manual 模式
        MillingCutter.ShankMassAssignmentMode = MillingCutter.MassAssignmentMode.Manual;
      }

      MillingCutter.ClearCache();
      // The guard is clear here, so UpdateUI runs and shows the new mass and read-only state
      // without MassTextBox_TextChanged writing the rounded text back.
      UpdateUI();
      OnPropertyChangedEvent?.Invoke();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void HoneRadiusTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || MillingCutter == null) return;
    try
    {
      if (double.TryParse(HoneRadiusTextBox.Text, out double value))
      {
        MillingCutter.HoneRadius_um = value;
        MillingCutter.ClearCache();
        // The hone radius affects the displayed minimum thickness, so it is recomputed here; the
        // relief angle handler does not do this.
        UpdateMinCuttingThickness();
        OnPropertyChangedEvent?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void ReliefAngleTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || MillingCutter == null) return;
    try
    {
      if (double.TryParse(ReliefAngleTextBox.Text, out double value))
      {
        MillingCutter.ReliefAngle_deg = value;
        MillingCutter.ClearCache();
        OnPropertyChangedEvent?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  #endregion

  /// <summary>
  /// Returns the key itself when the lookup throws, so callers always get a non-null string.
  /// </summary>
  private string GetResource(string key)
  {
    try
    {
      return (string)Application.Current.FindResource(key);
    }
    catch
    {
      return key;
    }
  }

  /// <summary>
  /// Raises PropertyChanged with this panel as sender; currently called only from the MillingCutter
  /// setter.
  /// </summary>
  protected virtual void OnPropertyChangedInternal(string propertyName)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
