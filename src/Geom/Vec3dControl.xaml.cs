/*
 * Edits a Vec3d in place: GetterFunc supplies the vector, and edits write X, Y and Z onto it and
 * then await UpdateByContentFunc. Input comes either from three separate fields or, in text mode,
 * from one text box that accepts a plain vector, a 4x4 matrix whose translation is taken, or any
 * text holding three numbers. The _isUpdating flag is set whenever the control writes into its own
 * boxes, so the TextChanged handlers fired by those writes return early instead of parsing them
 * back. IsReadOnly stops field, text and normalize edits from reaching the vector.
 */
using Hi.Geom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HiNC_2025_win_desktop.Geom
{
    public partial class Vec3dControl : UserControl, INotifyPropertyChanged
    {
        public string ControlId { get; set; } = Guid.NewGuid().ToString();
        private bool _isUpdating;
        private readonly Microsoft.Extensions.Logging.ILogger<Vec3dControl> _logger = App.ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Vec3dControl>>();
        
        private Func<Vec3d?>? _getterFunc;
        private Func<Task>? _updateByContentFunc;
        
        // 私有字段
        private bool _showNormalizeButton = false;
        private bool _isTextMode = false;
        private bool _isReadOnly = false;

        // 预编译的Regex对象，提高性能
        private static readonly Regex VectorRegex = new Regex(@"^\s*[\(\[\{]?\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*[\)\]\}]?\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches outer braces around four rows of four numbers; the first three rows repeat one
        /// group, each followed by a comma, and inner braces are optional. Because the rows repeat
        /// a single group, group 4 keeps one capture per row, and the fourth row's numbers land in
        /// groups 5 to 8.
        /// </summary>
        private static readonly Regex MatrixRegex = new Regex(@"\{(?:\s*\{?\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*\}?\s*,){3}\s*\{?\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*,\s*(-?\d*\.?\d+)\s*\}?\s*\}", RegexOptions.Compiled);

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region 公共属性

        public Func<Vec3d?>? GetterFunc
        {
            get => _getterFunc;
            set
            {
                _getterFunc = value;
                // Assigning the getter refreshes the display at once; assigning
                // UpdateByContentFunc does not.
                UpdateUI();
            }
        }

        public Func<Task>? UpdateByContentFunc
        {
            get => _updateByContentFunc;
            set => _updateByContentFunc = value;
        }

        /// <summary>
        /// 控制是否显示单位化按钮
        /// </summary>
        public bool ShowNormalizeButton
        {
            get => _showNormalizeButton;
            set
            {
                if (_showNormalizeButton != value)
                {
                    _showNormalizeButton = value;
                    OnPropertyChanged(nameof(ShowNormalizeButton));
                }
            }
        }

        /// <summary>
        /// 控制是否为文本输入模式
        /// </summary>
        public bool IsTextMode
        {
            get => _isTextMode;
            set
            {
                if (_isTextMode != value)
                {
                    _isTextMode = value;
                    // Switching into text mode fills the text box from the fields first, so it
                    // starts with the values shown.
                    UpdateModeVisibility();
                    OnPropertyChanged(nameof(IsTextMode));
                }
            }
        }

        /// <summary>
        /// 控制是否只读
        /// </summary>
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (_isReadOnly != value)
                {
                    _isReadOnly = value;
                    // Only notifies bindings; the edit handlers and the normalize button read this
                    // flag and skip writing to the vector.
                    OnPropertyChanged(nameof(IsReadOnly));
                }
            }
        }

        #endregion

        #region 构造函数和初始化

        public Vec3dControl()
        {
            InitializeComponent();
            
            // Makes this control the data context for its own bindings, which is what
            // PropertyChanged notifies.
            DataContext = this;
        }

        #endregion

        #region 模式切换

        private void UpdateModeVisibility()
        {
            if (IsTextMode)
            {
                StandardModePanel.Visibility = Visibility.Collapsed;
                TextModePanel.Visibility = Visibility.Visible;
                UpdateVectorTextFromXYZ();
            }
            else
            {
                StandardModePanel.Visibility = Visibility.Visible;
                // Leaving text mode does not parse the text box; the fields keep their own values.
                TextModePanel.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateVectorTextFromXYZ()
        {
            if (_isUpdating) return;
            
            // Reads the fields with the current culture, matching how they are written with F3; if
            // any field fails to parse, the text box stays as it was.
            if (double.TryParse(XTextBox.Text, out var x) &&
                double.TryParse(YTextBox.Text, out var y) &&
                double.TryParse(ZTextBox.Text, out var z))
            {
                // The flag keeps the text handler from writing the rounded values back.
                _isUpdating = true;
                VectorTextBox.Text = FormattableString.Invariant($"{x},{y},{z}");
                _isUpdating = false;
            }
        }

        private void TextModeToggle_Click(object sender, RoutedEventArgs e)
        {
            IsTextMode = true;
        }

        private void StandardModeToggle_Click(object sender, RoutedEventArgs e)
        {
            IsTextMode = false;
        }

        #endregion

        #region 单位化

        private async void NormalizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || _getterFunc == null || IsReadOnly) return;

            try
            {
                _isUpdating = true;
                
                // Normalizes the same object the owner holds, then shows it at three decimals in
                // both the fields and, in text mode, the text box, so here the text box gets
                // rounded values, unlike in UpdateUI.
                var vec3d = _getterFunc.Invoke();
                if (vec3d is not null)
                {
                    // 单位化Vec3d（自动处理零向量）
                    vec3d.Normalize();
                    
                    // 更新UI显示
                    XTextBox.Text = vec3d.X.ToString("F3");
                    YTextBox.Text = vec3d.Y.ToString("F3");
                    ZTextBox.Text = vec3d.Z.ToString("F3");
                    
                    if (IsTextMode)
                    {
                        VectorTextBox.Text = FormattableString.Invariant($"{vec3d.X:F3},{vec3d.Y:F3},{vec3d.Z:F3}");
                    }

                    // 调用更新回调
                    if (_updateByContentFunc != null)
                    {
                        await _updateByContentFunc.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // The localized message is formatted with the exception text and logged as a
                // warning, followed by the full exception as an error.
                var msg = string.Format(Application.Current.FindResource("Vec3d_Update_Error")?.ToString() ?? "", ex.Message);
                _logger.LogWarning(msg);
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        #endregion

        #region UI更新

        public void UpdateUI()
        {
            // Fields are shown with three decimals in the current culture, while the text box gets
            // full-precision values with decimal points, apart from its comma separators.
            if (_isUpdating || _getterFunc == null) return;

            try
            {
                // The flag makes the TextChanged events from the writes below return early, so a
                // refresh never writes back into the vector or calls the owner.
                _isUpdating = true;

                var vec3d = _getterFunc.Invoke();
                if (vec3d is not null)
                {
                    // 更新XYZ文本框
                    XTextBox.Text = vec3d.X.ToString("F3");
                    YTextBox.Text = vec3d.Y.ToString("F3");
                    ZTextBox.Text = vec3d.Z.ToString("F3");

                    if (IsTextMode)
                    {
                        // 文本模式：设置向量文本
                        VectorTextBox.Text = FormattableString.Invariant($"{vec3d.X},{vec3d.Y},{vec3d.Z}");
                    }
                }
                else
                {
                    // A null vector empties all four boxes, including the text box even when text
                    // mode is off.
                    XTextBox.Text = "";
                    YTextBox.Text = "";
                    ZTextBox.Text = "";
                    
                    VectorTextBox.Text = "";
                }
            }
            finally
            {
                // There is no catch here, so an exception from the getter reaches the caller; the
                // flag is still cleared.
                _isUpdating = false;
            }
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// 标准模式文本变化处理
        /// </summary>
        private async void XTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A change in any one field re-reads all three, so typing in one field writes the
            // whole vector.
            await HandleTextChanged();
        }

        private async void YTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            await HandleTextChanged();
        }

        private async void ZTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            await HandleTextChanged();
        }

        /// <summary>
        /// 文本模式文本变化处理
        /// </summary>
        private async void VectorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || _getterFunc == null || IsReadOnly) return;

            try
            {
                string cleanText = VectorTextBox.Text.Trim();
                // Short or blank text is skipped before the flag is set, so such edits leave the
                // vector and the fields as they were.
                if (string.IsNullOrWhiteSpace(cleanText) || cleanText.Length < 3) return;

                // Set before parsing so that the field writes in UpdateVectorValues do not trigger
                // HandleTextChanged, which would parse the three-decimal text back.
                _isUpdating = true;

                // 方法1: 解析为简单向量格式 {x,y,z}
                if (TryParseVector(cleanText, out var x, out var y, out var z))
                {
                    await UpdateVectorValues(x, y, z);
                }
                // 方法2: 解析为变换矩阵格式
                else if (TryParseTransformMatrix(cleanText, out var tx, out var ty, out var tz))
                {
                    // A 4x4 matrix reaches this branch because the vector pattern allows exactly
                    // three numbers; for example {{1,0,0,5},{0,1,0,6},{0,0,1,7},{0,0,0,1}} yields
                    // 5, 6, 7.
                    await UpdateVectorValues(tx, ty, tz);
                }
                // 方法3: 尝试宽松解析（提取所有数字）
                else if (TryParseLooseVector(cleanText, out var looseX, out var looseY, out var looseZ))
                {
                    // Other text with three numbers, such as x=1; y=2; z=3, ends here; text with
                    // fewer numbers leaves everything unchanged.
                    await UpdateVectorValues(looseX, looseY, looseZ);
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format(Application.Current.FindResource("Vec3d_Update_Error")?.ToString() ?? "", ex.Message);
                _logger.LogWarning(msg);
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        #endregion

        #region 解析方法

        /// <summary>
        /// 解析简单向量格式: {x,y,z} 或 (x,y,z) 等
        /// </summary>
        private bool TryParseVector(string text, out double x, out double y, out double z)
        {
            x = y = z = 0;
            
            // The pattern takes one optional opening and one optional closing bracket of any kind,
            // not checked as a pair, around three comma-separated numbers. Each number may start
            // with a minus and may have a decimal point, but exponents, a leading plus and a
            // trailing point as in 1. do not match. Example: (1, -2.5, .3) gives 1, -2.5, 0.3.
            Match match = VectorRegex.Match(text);
            if (match.Success && match.Groups.Count >= 4)
            {
                if (double.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture, out y) &&
                    double.TryParse(match.Groups[3].Value, CultureInfo.InvariantCulture, out z))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// 解析4x4变换矩阵格式提取平移分量
        /// </summary>
        private bool TryParseTransformMatrix(string text, out double tx, out double ty, out double tz)
        {
            tx = ty = tz = 0;
            
            // 简化文本以提高匹配率
            text = Regex.Replace(text, @"\s+", " ");
            
            Match match = MatrixRegex.Match(text);
            if (match.Success && match.Groups.Count >= 8)
            {
                // 平移分量通常在第四列前三项（索引3,7,11）
                // Group 4 of the repeated group holds the fourth number of each of the first three
                // rows.
                if (double.TryParse(match.Groups[4].Captures[0].Value, CultureInfo.InvariantCulture, out tx) &&
                    double.TryParse(match.Groups[4].Captures[1].Value, CultureInfo.InvariantCulture, out ty) &&
                    double.TryParse(match.Groups[4].Captures[2].Value, CultureInfo.InvariantCulture, out tz))
                {
                    return true;
                }
            }
            
            // 回退方案：尝试提取所有数字
            MatchCollection numbers = Regex.Matches(text, @"(-?\d*\.?\d+)");
            // Handles other layouts, such as 16 numbers separated only by spaces. Numbers are read
            // row by row, so indices 3, 7 and 11 are the fourth entries of the first three rows: 1
            // 0 0 5 0 1 0 6 0 0 1 7 0 0 0 1 gives 5, 6, 7. Any text with at least 16 numbers is
            // read this way.
            if (numbers.Count >= 16) // 4x4矩阵有16个数值
            {
                if (double.TryParse(numbers[3].Value, CultureInfo.InvariantCulture, out tx) &&
                    double.TryParse(numbers[7].Value, CultureInfo.InvariantCulture, out ty) &&
                    double.TryParse(numbers[11].Value, CultureInfo.InvariantCulture, out tz))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// 宽松解析 - 从文本中提取前3个数字作为向量分量
        /// </summary>
        private bool TryParseLooseVector(string text, out double x, out double y, out double z)
        {
            x = y = z = 0;
            
            // 移除非数字字符，保留数字、点、减号和分隔符
            string numbersOnly = Regex.Replace(text, @"[^\d\.\-\s,;]+", " ");
            // Every run of other characters has become a space, and the text is split on
            // whitespace, commas and semicolons; for x=1; y=2; z=3 the parts are an empty string,
            // 1, 2 and 3.
            string[] parts = Regex.Split(numbersOnly, @"[\s,;]+");
            
            List<double> values = new List<double>();
            foreach (string part in parts)
            {
                // Parts that still fail to parse, such as 1-2 or a lone minus, are skipped rather
                // than ending the scan.
                if (!string.IsNullOrWhiteSpace(part) && double.TryParse(part, CultureInfo.InvariantCulture, out double val))
                {
                    values.Add(val);
                    if (values.Count >= 3) break; // 只需要前3个数
                }
            }
            
            if (values.Count >= 3)
            {
                x = values[0];
                y = values[1];
                z = values[2];
                return true;
            }
            
            return false;
        }

        #endregion

        #region 通用更新方法

        /// <summary>
        /// Called with _isUpdating already set by VectorTextBox_TextChanged, so the field writes
        /// below are not parsed again. The fields are updated regardless, but the vector is written
        /// and the owner notified only when the getter returns an object, and the text box is left
        /// as typed.
        /// </summary>
        private async Task UpdateVectorValues(double x, double y, double z)
        {
            // 更新UI显示
            XTextBox.Text = x.ToString("F3");
            YTextBox.Text = y.ToString("F3");
            ZTextBox.Text = z.ToString("F3");

            // 更新对象状态
            var vec3d = _getterFunc?.Invoke();
            if (vec3d is not null)
            {
                vec3d.X = x;
                vec3d.Y = y;
                vec3d.Z = z;
                
                if (_updateByContentFunc != null)
                {
                    await _updateByContentFunc.Invoke();
                }
            }
        }

        private async Task HandleTextChanged()
        {
            if (_isUpdating || _getterFunc == null || IsReadOnly) return;

            try
            {
                _isUpdating = true;
                // The non-short-circuit & runs all three parses, so y and z are definitely
                // assigned; if any field fails, for example while it holds only a minus sign,
                // nothing is written.
                bool success = double.TryParse(XTextBox.Text, out var x) & double.TryParse(YTextBox.Text, out var y) & double.TryParse(ZTextBox.Text, out var z);
                if (success)
                {
                    if (IsTextMode)
                    {
                        // In text mode the text box mirrors the fields with the full parsed
                        // precision in invariant form.
                        VectorTextBox.Text = FormattableString.Invariant($"{x},{y},{z}");
                    }
                    var vec3d = _getterFunc.Invoke();
                    if (vec3d is not null)
                    {
                        vec3d.X = x;
                        vec3d.Y = y;
                        vec3d.Z = z;

                        if (_updateByContentFunc != null)
                        {
                            await _updateByContentFunc.Invoke();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format(Application.Current.FindResource("Vec3d_Update_Error")?.ToString() ?? "", ex.Message);
                _logger.LogWarning(msg);
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                _isUpdating = false;
            }
        }
        #endregion
    }
}
