/*
 * Shows and edits a DynamicTranslation reached through a getter delegate, with a direction
 * sub-control and a step text box. Initialize stores the getter and an optional async callback,
 * then fills both controls. A parsable step typed by the user is written back and the callback is
 * awaited. While _isUpdating is set, the TextChanged handler ignores the text that UpdateUI
 * writes.
 */
using Hi.Geom;
using Hi.Mech.Mechs;
using Hi.Mech.Topo;
using HiNC_2025_win_desktop.Geom;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Topo
{
  public partial class DynamicTranslationPanel : UserControl
  {
    private bool _isUpdating;
    private Func<DynamicTranslation> _getDynamicTranslationFunc;
    private Func<System.Threading.Tasks.Task> _updateByTransformFunc;

    // 公共属性访问函数
    public Func<DynamicTranslation> GetDynamicTranslationFunc
    {
      get => _getDynamicTranslationFunc;
      private set => _getDynamicTranslationFunc = value;
    }

    public Func<System.Threading.Tasks.Task> UpdateByTransformFunc
    {
      get => _updateByTransformFunc;
      private set => _updateByTransformFunc = value;
    }

    /// <summary>
    /// Calls the getter on every access, including inside the lambda handed to DirectionControl.
    /// The control therefore reads whatever object the getter currently returns, and gets null
    /// while no getter is set.
    /// </summary>
    private DynamicTranslation DynamicTranslation => _getDynamicTranslationFunc?.Invoke();

    public string PanelId { get; set; } = Guid.NewGuid().ToString();
    public DynamicTranslationPanel()
    {
      InitializeComponent();
    }

    public void Initialize(Func<DynamicTranslation> getDynamicTranslationFunc, Func<System.Threading.Tasks.Task> updateByTransformFunc = null)
    {
      // 先设置回调函数，再更新 UI
      _updateByTransformFunc = updateByTransformFunc;
      _getDynamicTranslationFunc = getDynamicTranslationFunc;

      UpdateUI();
    }


    private void UpdateUI()
    {
      if (_isUpdating || DynamicTranslation == null) return;

      try
      {
        _isUpdating = true;

        // 更新平移方向控件
        DirectionControl.GetterFunc = () => DynamicTranslation?.Axis;
        DirectionControl.UpdateByContentFunc = UpdateByTransformFunc;
        DirectionControl.UpdateUI();

        // 更新步长
        StepTextBox.Text = DynamicTranslation.Step.ToString("F3");
      }
      finally
      {
        _isUpdating = false;
      }
    }

    private async void StepTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (_isUpdating || DynamicTranslation == null || _updateByTransformFunc == null) return;

      // Unparsable text such as an empty box or "-" is ignored, so the step keeps its last valid
      // value.
      if (double.TryParse(StepTextBox.Text, out double step))
      {
        DynamicTranslation.Step = step;
        await _updateByTransformFunc();
      }
    }
  }
}
