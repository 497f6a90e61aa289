/*
 * Shows and edits a DynamicRotation that it reaches only through a getter delegate. Initialize
 * stores that getter and an optional async callback. UpdateUI then hands both to the axis and
 * pivot sub-controls and writes the angle into AngleTextBox. Typing a parsable angle writes it
 * back to the rotation and awaits the callback. The _isUpdating flag is shared by UpdateUI and the
 * text handler, so text written by code is not treated as a user edit.
 */
using Hi.Geom;
using Hi.Mech.Topo;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Topo
{
  public partial class DynamicRotationPanel : UserControl
  {
    /// <summary>
    /// Set only while UpdateUI writes into controls. Setting AngleTextBox.Text fires the
    /// TextChanged handler, which returns at once while this is true.
    /// </summary>
    private bool _isUpdating;
    private Func<DynamicRotation> _getDynamicRotationFunc;
    private Func<System.Threading.Tasks.Task> _updateByTransformFunc;

    // 公共属性访问函数
    public Func<DynamicRotation> GetDynamicRotationFunc
    {
      get => _getDynamicRotationFunc;
      private set => _getDynamicRotationFunc = value;
    }

    public Func<System.Threading.Tasks.Task> UpdateByTransformFunc
    {
      get => _updateByTransformFunc;
      private set => _updateByTransformFunc = value;
    }

    private DynamicRotation DynamicRotation => _getDynamicRotationFunc?.Invoke();

    public string PanelId { get; set; } = Guid.NewGuid().ToString();

    public DynamicRotationPanel()
    {
      InitializeComponent();
    }

    public void Initialize(Func<DynamicRotation> getDynamicRotationFunc, Func<System.Threading.Tasks.Task> updateByTransformFunc = null)
    {
      // 先设置回调函数，再更新 UI
      _updateByTransformFunc = updateByTransformFunc;
      _getDynamicRotationFunc = getDynamicRotationFunc;

      UpdateUI();
    }

    private void UpdateUI()
    {
      if (_isUpdating || DynamicRotation == null) return;

      try
      {
        _isUpdating = true;

        // 更新轴向控件
        AxisControl.GetterFunc = () => DynamicRotation?.Axis;
        AxisControl.UpdateByContentFunc = UpdateByTransformFunc;
        AxisControl.UpdateUI();

        // 更新枢轴控件
        PivotControl.GetterFunc = () => DynamicRotation?.Pivot;
        PivotControl.UpdateByContentFunc = UpdateByTransformFunc;
        PivotControl.UpdateUI();

        // 更新角度
        AngleTextBox.Text = DynamicRotation.Angle_deg.ToString("F3");
      }
      finally
      {
        _isUpdating = false;
      }
    }

    private async void AngleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (_isUpdating || DynamicRotation == null || _updateByTransformFunc == null) return;

      // Text that does not parse, such as an empty box or a lone "-", leaves the angle unchanged
      // and does not call the callback.
      if (double.TryParse(AngleTextBox.Text, out double angle))
      {
        DynamicRotation.Angle_deg = angle;
        await _updateByTransformFunc();
      }
    }
  }
}
