/*
 * Shows an STL file object obtained through GetterFunc, with its path, load status, triangle count
 * and bounding box, and lets the user browse for a file or reload it. Refreshes go through a
 * LooseRunner: the task reads the mesh and computes the box, then moves to the UI thread with
 * Dispatcher.InvokeAsync and applies the results in UpdateUICore unless its token was cancelled.
 * Browse and Reload load the mesh into the StlFile, await UpdateByContentFunc so the owner can
 * react, and then request another refresh. BoundingBoxControl reads _boundingBox through a getter,
 * so the field must be replaced before that control's UpdateUI is called.
 */
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Geom;
using Hi.WpfPlus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using UITextBox = System.Windows.Controls.TextBox;
using UIUserControl = System.Windows.Controls.UserControl;

namespace HiNC_2025_win_desktop.Geom {
	/// <summary>
	/// Interaction logic for StlFileControl.xaml
	/// </summary>
	public partial class StlFileControl : UIUserControl, IDisposable {

		// 添加控制 ID，初始化时分配一个唯一 ID
		public string ControlId { get; set; } = Guid.NewGuid().ToString();

		/// <summary>
		/// The logger is resolved from App.ServiceProvider while fields are initialized, so the
		/// provider must be ready before any instance is constructed.
		/// </summary>
		private readonly ILogger<StlFileControl> _logger =
			App.ServiceProvider.GetRequiredService<ILogger<StlFileControl>>();

		/// <summary>
		/// 底层基本目录
		/// </summary>
		public string? BaseDirectory { get; set; }

		// 委托属性
		private Func<StlFile>? _getterFunc;
		/// <summary>
		/// 获取 StlFile 的方法
		/// </summary>
		public Func<StlFile>? GetterFunc {
			get { return _getterFunc; }
			set {
				_getterFunc = value;
				// Assigning a getter schedules a refresh; assigning UpdateByContentFunc does not.
				TriggerLooseUpdate();
			}
		}

		/// <summary>
		/// Guards UpdateUICore against reentry and is set only while it runs.
		/// </summary>
		private bool _isUpdating;
		private Func<Task>? _updateByContentFunc;
		/// <summary>
		/// 根据内容更新的回调方法
		/// </summary>
		public Func<Task>? UpdateByContentFunc {
			get { return _updateByContentFunc; }
			set {
				this._updateByContentFunc = value;
			}
		}
		/// <summary>
		/// Evaluated on every access, so each use calls the getter again; it is null when no getter
		/// is set.
		/// </summary>
		private StlFile? StlFile => _getterFunc?.Invoke();
		/// <summary>
		/// Shared with BoundingBoxControl through the getter set in ConfigureControls, and replaced
		/// rather than changed on each refresh.
		/// </summary>
		private Box3d _boundingBox;
		// UI 更新调度器
		private readonly LooseRunner _uiUpdateRunner;

		public StlFileControl() {
			InitializeComponent();

			// 创建 BoundingBox
			_boundingBox = new Box3d();
			// 初始化 UI 更新调度器
			_uiUpdateRunner = new LooseRunner(_logger);

			// Runs after InitializeComponent, which creates BoundingBoxControl.
			ConfigureControls();
		}

		// 添加 Box3dControl 的初始化方法
		private void ConfigureControls() {
			// The lambda captures the field rather than its current value, so the control sees
			// each later reassignment.
			BoundingBoxControl.GetterFunc = () => _boundingBox;
		}

		/// <summary>
		/// 更新 UI 显示
		/// </summary>
		public void UpdateUI() {
			// 使用调度器触发延迟 UI 刷新
			TriggerLooseUpdate();
		}

		/// <summary>
		/// 触发宽松的 UI 更新
		/// </summary>
		private void TriggerLooseUpdate() {
			// 使用调度器触发延迟执行的松散更新
			_uiUpdateRunner.TryRun(async token => {
				// 先调用耗时任务（不在 UI 线程）
				// 递进地调用 Getter 并解包数据（获取 Field）
				var stl = StlFile?.GetStl();
				// Stays null when there is no file or no mesh, so UpdateUICore then takes its
				// no-file branch.
				Box3d? newBoundingBox = null;

				if (stl != null) {
					// 计算边界框
					newBoundingBox = GeomUtil.GetBox3d(stl);
				}

				// 切换到主线程更新 UI
				await Dispatcher.InvokeAsync(() => {
					// 检查取消请求
					if (token.IsCancellationRequested) {
						// The check happens on the UI thread just before results are applied, so a
						// refresh whose token was cancelled while the mesh was being read applies
						// nothing.
						return;
					}

					// 调用核心 UI 更新方法
					UpdateUICore(stl, newBoundingBox);
				});
			});
		}

		/// <summary>
		/// 核心 UI 更新方法
		/// </summary>
		private void UpdateUICore(Stl? stl, Box3d? newBoundingBox) {
			// With no StlFile the controls are left as they are, so a control with no getter keeps
			// its initial contents.
			if (_isUpdating || StlFile == null) {
				return;
			}

			try {
				_isUpdating = true;

				// 更新文件路径
				FilePathTextBox.Text = StlFile.SourceFile ?? Application.Current.FindResource("StlFile_Status_NoFile") as string;

				// 更新状态
				if (stl != null) {
					// The StlFile_Status_Loaded resource serves as a format string, with the file
					// name as its only argument.
					StatusTextBlock.Text = string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string,
						System.IO.Path.GetFileName(StlFile.SourceFile));
					// A mesh whose Tris is null shows a count of "0".
					TriangleCountTextBlock.Text = stl.Tris?.Count.ToString() ?? "0";
					// 更新边界框并通知控件
					_boundingBox = newBoundingBox ?? GeomUtil.GetBox3d(stl);
					// 更新控件的 UI - 直接调用其 UpdateUI 方法
					BoundingBoxControl.UpdateUI();
				}
				else {
					StatusTextBlock.Text = Application.Current.FindResource("StlFile_Status_NoFile") as string;
					TriangleCountTextBlock.Text = "0";
					// An empty box replaces the old one, so the old extent is not shown once the
					// mesh is gone.
					_boundingBox = new Box3d();
					BoundingBoxControl.UpdateUI();
				}
			}
			catch (Exception ex) {
				// Errors are logged and not rethrown, and the finally block still clears
				// _isUpdating.
				_logger.LogError(ex, "{Message}", ex.Message);
			}
			finally {
				_isUpdating = false;
			}
		}

		/// <summary>
		/// 浏览按钮点击事件处理
		/// </summary>
		private async void BrowseButton_Click(object sender, RoutedEventArgs e) {
			// Both a file and the update callback are required; without either one the button does
			// nothing.
			if (StlFile == null || _updateByContentFunc == null) {
				return;
			}
			// 使用 WPF 的 Microsoft.Win32.OpenFileDialog
			var dialog = new OpenFileDialog {
				Filter = Application.Current.FindResource("StlFile_Filter") as string,
				Title = Application.Current.FindResource("StlFile_Dialog_Title") as string
			};

			if (dialog.ShowDialog() == true) {
				try {
					var newFilePath = dialog.FileName;

					string? sourceBaseDirectory = BaseDirectory;
					// Inside BaseDirectory the source is stored relative to it and that directory
					// is passed to LoadStlByFile; otherwise the full path is stored and null is
					// passed. For example, base "proj" and file "proj\parts\a.stl" store
					// "parts\a.stl".
					if (sourceBaseDirectory != null
						&& PathUtil.IsDescendant(newFilePath, sourceBaseDirectory)) {
						// 是子孙节点
						StlFile.SourceFile = PathUtil.GetRelativePath(sourceBaseDirectory, newFilePath);
					}
					else {
						// 不是子孙节点
						StlFile.SourceFile = newFilePath;
						sourceBaseDirectory = null;
					}

					// The existence check uses the full path from the dialog, and SourceFile has
					// already been changed even when the file is missing.
					if (File.Exists(newFilePath)) {
						// 使用 StlFile 的 LoadStlByFile 方法
						StlFile.LoadStlByFile(sourceBaseDirectory);

						// 更新状态
						_logger.LogInformation(string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string, System.IO.Path.GetFileName(newFilePath)));

						// 调用更新回调
						await this._updateByContentFunc();

						// 使用 LooseRunner 触发延迟 UI 更新
						TriggerLooseUpdate();
					}
					else {
						_logger.LogWarning(string.Format(Application.Current.FindResource("StlFile_Status_Error") as string, System.IO.Path.GetFileName(newFilePath)));
					}
				}
				catch (Exception ex) {
					_logger.LogError(ex, "{Message}", ex.Message);
				}
			}
		}


		/// <summary>
		/// 重新加载按钮点击事件处理
		/// </summary>
		private async void ReloadButton_Click(object sender, RoutedEventArgs e) {
			if (StlFile == null || _updateByContentFunc == null) {
				return;
			}
			try {
				// Rooted paths are used as they are, and relative ones are joined to
				// BaseDirectory; when BaseDirectory is null, Combine with "" returns the relative
				// path unchanged, so it resolves against the current directory.
				var filePath = Path.IsPathRooted(StlFile.SourceFile)
					? StlFile.SourceFile
					: Path.Combine(BaseDirectory ?? "", StlFile.SourceFile);

				// 尝试重新加载文件
				if (!string.IsNullOrEmpty(StlFile.SourceFile) && File.Exists(filePath)) {
					// 使用 StlFile 的 LoadStlByFile 方法进行重新加载
					StlFile.LoadStlByFile(BaseDirectory);

					// 更新状态
					_logger.LogInformation(string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string, Path.GetFileName(filePath)));

					// 调用更新回调
					await this._updateByContentFunc();

					// 使用 LooseRunner 触发延迟 UI 更新
					TriggerLooseUpdate();
				}
				else {
					_logger.LogWarning(string.Format(Application.Current.FindResource("StlFile_Status_Error") as string, Path.GetFileName(StlFile.SourceFile)));
				}
			}
			catch (Exception ex) {
				// A null SourceFile makes Path.Combine throw, so that case ends up here and is
				// logged as an error rather than as the warning above.
				_logger.LogError(ex, "{Message}", ex.Message);
			}
		}

		/// <summary>
		/// 实现 IDisposable 接口
		/// </summary>
		public void Dispose() {
			// Only the LooseRunner is released here.
			_uiUpdateRunner?.Dispose();
		}
	}
}
