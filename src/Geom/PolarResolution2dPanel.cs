/*
 * Edits a PolarResolution2d that lives elsewhere, reached only through GetterFunc and SetterFunc,
 * so the panel keeps no copy of its own. UpdateUI reads the model and writes the check box and
 * both text boxes. Checking the box creates a default model through the setter, unchecking passes
 * null, and text edits write parsed values straight into the object the getter returns. Edits that
 * change something raise OnModelChanged. The _isUpdating flag stops the control events fired by
 * UpdateUI's own writes from feeding back into the model.
 */
using Hi.Geom;
using Hi.Geom.Resolution;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace HiNC_2025_win_desktop.Geom {
	/// <summary>
	/// PolarResolution2d 编辑面板
	/// 提供对 PolarResolution2d 对象的可视化编辑功能
	/// </summary>
	public partial class PolarResolution2dPanel : UserControl, INotifyPropertyChanged {
		// 更新锁，防止循环更新
		private bool _isUpdating = false;

		// 委托属性
		private Func<PolarResolution2d?>? _getterFunc;
		private Action<PolarResolution2d?>? _setterFunc;

		/// <summary>
		/// 属性更改事件
		/// </summary>
		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// 当数据模型发生改变时触发的事件
		/// </summary>
		public event Action? OnModelChanged;

		/// <summary>
		/// 获取 PolarResolution2d 对象的委托
		/// </summary>
		public Func<PolarResolution2d?>? GetterFunc {
			get { return _getterFunc; }
			set {
				// Assigning a getter refreshes the controls at once; assigning SetterFunc does
				// not.
				_getterFunc = value;
				UpdateUI();
			}
		}

		/// <summary>
		/// 设置 PolarResolution2d 对象的委托
		/// </summary>
		public Action<PolarResolution2d?>? SetterFunc {
			get { return _setterFunc; }
			set {
				_setterFunc = value;
			}
		}

		/// <summary>
		/// 当前分辨率对象
		/// </summary>
		private PolarResolution2d? Model => _getterFunc?.Invoke();

		public PolarResolution2dPanel() {
			InitializeComponent();
		}

		/// <summary>
		/// 更新UI显示
		/// </summary>
		public void UpdateUI() {
			if (_isUpdating) {
				return;
			}

			try {
				// While this is true, the Checked, Unchecked and TextChanged handlers return
				// early, so the writes below do not go back into the model.
				_isUpdating = true;
				if (Model != null) {
					// 如果有分辨率对象，启用编辑
					EnableCheckBox.IsChecked = true;
					LinearResolutionTextBox.IsEnabled = true;
					AngleResolutionTextBox.IsEnabled = true;
					// 更新文本框值
					LinearResolutionTextBox.Text = Model.LinearResolution_mm.ToString("F3");
					// The model holds radians, but the box shows degrees with two decimals, so the
					// default of ToRad(5) is shown as 5.00.
					AngleResolutionTextBox.Text = MathUtil.ToDeg(Model.AngleResolution_rad).ToString("F2");
					// Returning inside the try still runs the finally block, so the flag is
					// cleared on both paths.
					return;
				}

				// 如果没有分辨率对象，禁用编辑
				EnableCheckBox.IsChecked = false;
				LinearResolutionTextBox.IsEnabled = false;
				AngleResolutionTextBox.IsEnabled = false;
				LinearResolutionTextBox.Text = "";
				AngleResolutionTextBox.Text = "";

			}
			finally {
				_isUpdating = false;
			}
		}

		/// <summary>
		/// 启用复选框选中事件
		/// </summary>
		private void EnableCheckBox_Checked(object sender, RoutedEventArgs e) {
			if (_isUpdating || _setterFunc == null) {
				return;
			}

			// 如果当前对象为 NULL，创建一个默认对象
			if (Model == null) {
				// Only a missing model is replaced; checking the box while a model exists changes
				// nothing.
				var defaultResolution = new PolarResolution2d(0.5, MathUtil.ToRad(5)); // 默认值：0.5mm, 5度
				_setterFunc(defaultResolution);
				// UpdateUI reads again through the getter, so the new values appear only if the
				// setter stored the object where the getter reads it.
				UpdateUI();
				// 触发模型更改事件
				OnModelChanged?.Invoke();
			}
		}

		/// <summary>
		/// 启用复选框取消选中事件
		/// </summary>
		private void EnableCheckBox_Unchecked(object sender, RoutedEventArgs e) {
			if (_isUpdating || _setterFunc == null) {
				return;
			}

			// Unchecking drops the model by passing null to the owner.
			_setterFunc(null);
			UpdateUI();
			// 触发模型更改事件
			OnModelChanged?.Invoke();
		}

		/// <summary>
		/// 线性分辨率文本框值改变事件
		/// </summary>
		private void LinearResolutionTextBox_TextChanged(object sender, TextChangedEventArgs e) {
			if (_isUpdating || Model == null) {
				return;
			}

			// Text that fails to parse, such as an empty box or a lone minus sign, is ignored and
			// the model keeps its last parsed value; any number that parses, including zero or a
			// negative, is written.
			if (double.TryParse(LinearResolutionTextBox.Text, out double linearResolution)) {
				Model.LinearResolution_mm = linearResolution;
				// 触发模型更改事件
				OnModelChanged?.Invoke();
			}
		}

		/// <summary>
		/// 角度分辨率文本框值改变事件
		/// </summary>
		private void AngleResolutionTextBox_TextChanged(object sender, TextChangedEventArgs e) {
			if (_isUpdating || Model == null) {
				return;
			}

			if (double.TryParse(AngleResolutionTextBox.Text, out double angleResolution)) {
				// Degrees typed by the user are converted back to radians before storing.
				Model.AngleResolution_rad = MathUtil.ToRad(angleResolution);
				// 触发模型更改事件
				OnModelChanged?.Invoke();
			}
		}

		/// <summary>
		/// 触发属性更改事件
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
