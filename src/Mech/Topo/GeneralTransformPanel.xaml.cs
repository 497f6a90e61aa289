/*
 * Shows and edits a GeneralTransform reached through a getter delegate. Scale and rotation angle
 * sit in text boxes. Translation, rotation axis and rotation pivot sit in three sub-controls that
 * share the same optional async callback. Initialize stores the delegates and calls UpdateUI,
 * which fills every control while _isUpdating is set so the TextChanged handlers ignore those
 * writes. A parsable edit in either text box is written back to the transform, and then the
 * callback is awaited.
 */
using Hi.Geom;
using Hi.Mech.Topo;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Topo
{
  public partial class GeneralTransformPanel : UserControl
  {
    private bool _isUpdating;
    private Func<GeneralTransform> _getGeneralTransformFunc;
    private Func<System.Threading.Tasks.Task> _updateByTransformFunc;

    // 公共属性访问函数
    public Func<GeneralTransform> GetGeneralTransformFunc
    {
      get => _getGeneralTransformFunc;
      private set => _getGeneralTransformFunc = value;
    }

    public Func<System.Threading.Tasks.Task> UpdateByTransformFunc
    {
      get => _updateByTransformFunc;
      private set => _updateByTransformFunc = value;
    }

    private GeneralTransform GeneralTransform => _getGeneralTransformFunc?.Invoke();
    public string PanelId { get; set; } = Guid.NewGuid().ToString();
    public GeneralTransformPanel()
    {
      InitializeComponent();
    }

    public void Initialize(Func<GeneralTransform> getGeneralTransformFunc, Func<System.Threading.Tasks.Task> updateByTransformFunc = null)
    {
      // 先设置回调函数，再更新 UI
      _updateByTransformFunc = updateByTransformFunc;
      _getGeneralTransformFunc = getGeneralTransformFunc;

      UpdateUI();
    }

    private void UpdateUI()
    {
      if (_isUpdating || GeneralTransform == null) return;

      try
      {
        _isUpdating = true;

        // 更新缩放
        ScaleTextBox.Text = GeneralTransform.Scale.ToString("F3");

        // 更新平移向量控件
        TranslationControl.GetterFunc = () => GeneralTransform?.Translation?.Trans;
        // The getter lambdas use null-conditional access. A transform without Translation or
        // Rotation gives the sub-control null rather than throwing.
        TranslationControl.UpdateByContentFunc = UpdateByTransformFunc;
        TranslationControl.UpdateUI();

        // 更新旋转轴控件
        RotationAxisControl.GetterFunc = () => GeneralTransform?.Rotation?.Axis;
        RotationAxisControl.UpdateByContentFunc = UpdateByTransformFunc;
        RotationAxisControl.UpdateUI();

        // 更新旋转枢轴控件
        RotationPivotControl.GetterFunc = () => GeneralTransform?.Rotation?.Pivot;
        RotationPivotControl.UpdateByContentFunc = UpdateByTransformFunc;
        RotationPivotControl.UpdateUI();

        // 更新旋转角度
        AngleTextBox.Text = GeneralTransform.Rotation.Angle_deg.ToString("F3");
      }
      finally
      {
        _isUpdating = false;
      }
    }

    private async void ScaleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Both handlers do nothing without a callback, so a panel initialized with only a getter
      // cannot be edited through its text boxes.
      if (_isUpdating || GeneralTransform == null || _updateByTransformFunc == null) return;

      if (double.TryParse(ScaleTextBox.Text, out double scale))
      {
        GeneralTransform.Scale = scale;
        await _updateByTransformFunc();
      }
    }

    private async void AngleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (_isUpdating || GeneralTransform == null || _updateByTransformFunc == null) return;

      if (double.TryParse(AngleTextBox.Text, out double angle))
      {
        // The angle is stored on the nested Rotation object, which the rotation axis and pivot
        // sub-controls also read through their getters.
        GeneralTransform.Rotation.Angle_deg = angle;
        await _updateByTransformFunc();
      }
    }
  }
}
