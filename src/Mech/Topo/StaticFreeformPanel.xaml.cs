/*
 * Edits the 4x4 matrix of a StaticFreeform through sixteen text boxes named M11 to M44 by row and
 * column. The constructor shows the identity matrix and then attaches one shared handler to every
 * box. Initialize stores the getter and optional async callback and loads the object's matrix.
 * Each edit rebuilds the whole matrix from all sixteen boxes, applies it with SetMat and awaits
 * the callback. Meanwhile _isUpdating keeps UpdateUI's own writes from counting as edits.
 */
using Hi.Geom;
using Hi.Mech.Mechs;
using Hi.Mech.Topo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Topo
{
  public partial class StaticFreeformPanel : UserControl
  {


    private Func<StaticFreeform> _getStaticFreeformFunc;
    private Func<System.Threading.Tasks.Task> _updateByTransformFunc;
    private bool _isUpdating;

    // 公共属性访问函数
    public Func<StaticFreeform> GetStaticFreeformFunc
    {
      get => _getStaticFreeformFunc;
      private set => _getStaticFreeformFunc = value;
    }

    public Func<System.Threading.Tasks.Task> UpdateByTransformFunc
    {
      get => _updateByTransformFunc;
      private set => _updateByTransformFunc = value;
    }

    private StaticFreeform StaticFreeform => _getStaticFreeformFunc?.Invoke();
    /// <summary>
    /// Resolved from App.ServiceProvider as each panel is constructed. GetRequiredService throws if
    /// no logger is registered, so the provider must be ready before any panel is built.
    /// </summary>
    private readonly ILogger<StaticFreeformPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<StaticFreeformPanel>>();

    public string PanelId { get; set; } = Guid.NewGuid().ToString();


    public StaticFreeformPanel()
    {
      InitializeComponent();

      // 初始化为单位矩阵
      _isUpdating = true; // 防止初始化时触发事件
      // The identity texts are written before the handlers below are attached, so they cannot
      // reach Matrix_TextChanged.
      SetIdentityMatrix();
      _isUpdating = false;

      // 添加文本框变化事件
      M11.TextChanged += Matrix_TextChanged;
      M12.TextChanged += Matrix_TextChanged;
      M13.TextChanged += Matrix_TextChanged;
      M14.TextChanged += Matrix_TextChanged;
      M21.TextChanged += Matrix_TextChanged;
      M22.TextChanged += Matrix_TextChanged;
      M23.TextChanged += Matrix_TextChanged;
      M24.TextChanged += Matrix_TextChanged;
      M31.TextChanged += Matrix_TextChanged;
      M32.TextChanged += Matrix_TextChanged;
      M33.TextChanged += Matrix_TextChanged;
      M34.TextChanged += Matrix_TextChanged;
      M41.TextChanged += Matrix_TextChanged;
      M42.TextChanged += Matrix_TextChanged;
      M43.TextChanged += Matrix_TextChanged;
      M44.TextChanged += Matrix_TextChanged;
    }

    public void Initialize(Func<StaticFreeform> getStaticFreeformFunc, Func<System.Threading.Tasks.Task> updateByTransformFunc = null)
    {
      // 先设置回调函数，再更新 UI
      _getStaticFreeformFunc = getStaticFreeformFunc;
      _updateByTransformFunc = updateByTransformFunc;

      UpdateUI();
    }

    // 设置为单位矩阵
    private void SetIdentityMatrix()
    {
      M11.Text = "1"; M12.Text = "0"; M13.Text = "0"; M14.Text = "0";
      M21.Text = "0"; M22.Text = "1"; M23.Text = "0"; M24.Text = "0";
      M31.Text = "0"; M32.Text = "0"; M33.Text = "1"; M34.Text = "0";
      M41.Text = "0"; M42.Text = "0"; M43.Text = "0"; M44.Text = "1";
    }

    // 矩阵文本框变化事件
    private async void Matrix_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Runs for every keystroke in any box. The guard skips writes made by UpdateUI and panels
      // that have no object.
      if (!_isUpdating && _getStaticFreeformFunc != null && StaticFreeform != null)
      {
        try
        {
          // 解析矩阵
          var matrix = new Mat4d(
              ParseTextBox(M11), ParseTextBox(M12), ParseTextBox(M13), ParseTextBox(M14),
              ParseTextBox(M21), ParseTextBox(M22), ParseTextBox(M23), ParseTextBox(M24),
              ParseTextBox(M31), ParseTextBox(M32), ParseTextBox(M33), ParseTextBox(M34),
              ParseTextBox(M41), ParseTextBox(M42), ParseTextBox(M43), ParseTextBox(M44)
          );

          // 应用到自由形体
          StaticFreeform.SetMat(matrix);

          // 更新显示
          if (_updateByTransformFunc != null)
          {
            await _updateByTransformFunc();
          }
        }
        catch (Exception ex)
        {
          // On failure the error is logged, and UpdateUI rewrites all sixteen boxes from the
          // object's current matrix, discarding the text that could not be applied.
          _logger.LogError(ex, "{Message}", ex.Message);
          UpdateUI();
        }
      }
    }

    /// <summary>
    /// Empty or non-numeric text, for example "-" typed before a digit, counts as 0 instead of
    /// stopping the update. That cell is briefly 0 in the applied matrix.
    /// </summary>
    private double ParseTextBox(TextBox textBox)
    {
      if (double.TryParse(textBox.Text, out var value))
        return value;
      return 0;
    }

    // 更新UI显示
    private void UpdateUI()
    {
      if (StaticFreeform != null)
      {
        _isUpdating = true;
        try
        {
          // Boxes are filled column by column from m: row r, column c reads m[(c-1)*4 + (r-1)]. So
          // M14 shows m[12] and M41 shows m[3].
          var matrix = StaticFreeform.GetMat();

          // 将矩阵显示到文本框中
          M11.Text = matrix.m[0].ToString(); M12.Text = matrix.m[4].ToString(); M13.Text = matrix.m[8].ToString(); M14.Text = matrix.m[12].ToString();
          M21.Text = matrix.m[1].ToString(); M22.Text = matrix.m[5].ToString(); M23.Text = matrix.m[9].ToString(); M24.Text = matrix.m[13].ToString();
          M31.Text = matrix.m[2].ToString(); M32.Text = matrix.m[6].ToString(); M33.Text = matrix.m[10].ToString(); M34.Text = matrix.m[14].ToString();
          M41.Text = matrix.m[3].ToString(); M42.Text = matrix.m[7].ToString(); M43.Text = matrix.m[11].ToString(); M44.Text = matrix.m[15].ToString();
        }
        finally
        {
          _isUpdating = false;
        }
      }
      else
      {
        // This branch does not set _isUpdating. The handler still ignores these writes because
        // StaticFreeform is null here.
        SetIdentityMatrix();
      }
    }
  }
}
