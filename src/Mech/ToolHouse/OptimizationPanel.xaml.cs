/*
 * A WPF panel that edits a milling cutter's optimization limits, held in a MillingCutterOptOption,
 * and shows the cutter's minimum uncut chip thickness. Assigning MillingCutter or OptLimit runs
 * UpdateUI, which copies the option into the controls. It sets _isUpdating during that copy so the
 * change handlers fired by its own writes return at once. Each handler writes one control's value
 * back into the option object and raises OnOptimizationChanged. The enable checkbox creates an
 * option object when none was assigned, and the owner can read it back through OptLimit.
 */
using Hi.MachiningProcs;
using Hi.Milling.Cutters;
using Hi.NcOpt;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class OptimizationPanel : UserControl
{
  private readonly ILogger<OptimizationPanel> _logger = App.ServiceProvider
    .GetRequiredService<ILogger<OptimizationPanel>>();

  private MillingCutter? _millingCutter;
  private MillingCutterOptOption? _optLimit;
  /// <summary>
  /// Re-entrancy guard: true only while UpdateUI is writing controls, so handlers do not echo those
  /// writes back into the option.
  /// </summary>
  private bool _isUpdating;

  // 优化参数修改事件
  public event Action? OnOptimizationChanged;

  public MillingCutter? MillingCutter
  {
    get => _millingCutter;
    set
    {
      _millingCutter = value;
      // Refreshes on every assignment, even of the same cutter; the chip-thickness label is only
      // recomputed inside UpdateUI when an enabled option is set.
      UpdateUI();
    }
  }

  public LocalProjectService LocalProjectService { get; }
  public MachiningProject? MachiningProject => LocalProjectService?.MachiningProject;

  public MillingCutterOptOption? OptLimit
  {
    get => _optLimit;
    set
    {
      _optLimit = value;
      UpdateUI();
    }
  }

  public OptimizationPanel()
  {
    LocalProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
    InitializeComponent();
    // The cutter field is still null here, so this call clears the label.
    UpdateMinChipThickness();
  }

  private void UpdateUI()
  {
    if (_isUpdating) return;
    try
    {
      _isUpdating = true;

      if (_optLimit != null)
      {
        EnableOptimizationCheckBox.IsChecked = _optLimit.EnableOpt;
        OptimizationSettingsPanel.Visibility = _optLimit.EnableOpt ? Visibility.Visible : Visibility.Collapsed;

        // When optimization is off, the detail controls are left untouched and keep whatever text
        // they last showed.
        if (_optLimit.EnableOpt)
        {
          LimitByMinFeedCheckBox.IsChecked = _optLimit.EnableLimitByMinimumUncutChipThickness;
          UpdateMinChipThickness();

          LimitByReliefAngleCheckBox.IsChecked = _optLimit.EnableLimitByReliefAngle;

          // "G4" keeps four significant digits, e.g. 0.123456 shows as "0.1235"; because the guard
          // is set, the rounded text is not parsed back into the option.
          MinFeedPerToothTextBox.Text = _optLimit.MinFeedPerTooth_mm.ToString("G4");
          MaxFeedPerToothTextBox.Text = _optLimit.MaxFeedPerTooth_mm.ToString("G4");

          YieldingUtilizationFactorTextBox.Text = _optLimit.YieldingUtilizationFactor.ToString("G4");
        }
      }
      else
      {
        EnableOptimizationCheckBox.IsChecked = false;
        OptimizationSettingsPanel.Visibility = Visibility.Collapsed;
      }
    }
    catch (Exception ex)
    {
      // Errors are logged and swallowed; the finally block still clears the guard so later edits
      // are not blocked.
      _logger.LogError(ex, "{Message}", ex.Message);
    }
    finally
    {
      _isUpdating = false;
    }
  }

  private void UpdateMinChipThickness()
  {
    // The label needs both a cutter and the workpiece's cutting parameters; without either it is
    // emptied.
    if (_millingCutter != null && LocalProjectService.Workpiece?.CuttingPara != null)
    {
      double minChipThickness = _millingCutter.GetMinimumUncutChipThickness_um(LocalProjectService.Workpiece.CuttingPara);
      // The resource is used as a format string with {0}; if it is missing, GetResource returns
      // the key, which has no placeholder, so the key itself is shown.
      MinChipThicknessLabel.Text = string.Format(GetResource("MillingCutter_MinChipThicknessValue"), minChipThickness.ToString("G4"));
    }
    else
    {
      MinChipThicknessLabel.Text = "";
    }
  }

  #region Event Handlers

  private void EnableOptimizationCheckBox_Click(object sender, RoutedEventArgs e)
  {
    if (_isUpdating) return;
    try
    {
      if (_optLimit == null)
      {
        // Written to the field directly, so the OptLimit setter and its UpdateUI do not run here.
        _optLimit = new MillingCutterOptOption();
      }

      _optLimit.EnableOpt = EnableOptimizationCheckBox.IsChecked ?? false;
      OptimizationSettingsPanel.Visibility = _optLimit.EnableOpt ? Visibility.Visible : Visibility.Collapsed;

      // 如果未设置 YieldingUtilizationFactor，默认设为 0.5
      if (_optLimit.EnableOpt && _optLimit.YieldingUtilizationFactor == 0)
      {
        _optLimit.YieldingUtilizationFactor = 0.5;
      }
      // Enabling loads the limits and feeds, which UpdateUI skips while optimization is off.
      if (_optLimit.EnableOpt) UpdateUI();

      OnOptimizationChanged?.Invoke();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void LimitByMinFeedCheckBox_Click(object sender, RoutedEventArgs e)
  {
    // With no option object, these checkboxes and text boxes are ignored; only the enable checkbox
    // creates one.
    if (_isUpdating || _optLimit == null) return;
    try
    {
      _optLimit.EnableLimitByMinimumUncutChipThickness = LimitByMinFeedCheckBox.IsChecked ?? false;
      OnOptimizationChanged?.Invoke();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void MinFeedPerToothTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || _optLimit == null) return;
    try
    {
      // Text that fails to parse under the current culture, such as "-" while typing, is ignored
      // and the last valid value stays in the option.
      if (double.TryParse(MinFeedPerToothTextBox.Text, out double value))
      {
        _optLimit.MinFeedPerTooth_mm = value;
        OnOptimizationChanged?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void MaxFeedPerToothTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || _optLimit == null) return;
    try
    {
      if (double.TryParse(MaxFeedPerToothTextBox.Text, out double value))
      {
        _optLimit.MaxFeedPerTooth_mm = value;
        OnOptimizationChanged?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void LimitByReliefAngleCheckBox_Click(object sender, RoutedEventArgs e)
  {
    if (_isUpdating || _optLimit == null) return;
    try
    {
      _optLimit.EnableLimitByReliefAngle = LimitByReliefAngleCheckBox.IsChecked ?? false;
      OnOptimizationChanged?.Invoke();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  private void YieldingUtilizationFactorTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_isUpdating || _optLimit == null) return;
    try
    {
      if (double.TryParse(YieldingUtilizationFactorTextBox.Text, out double value))
      {
        _optLimit.YieldingUtilizationFactor = value;
        OnOptimizationChanged?.Invoke();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Message}", ex.Message);
    }
  }

  #endregion

  /// <summary>
  /// Falls back to the key when the lookup throws, for example on a missing key or a non-string
  /// resource.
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
}
