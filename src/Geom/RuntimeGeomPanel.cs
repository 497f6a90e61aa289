using Hi.Cbtr;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Geom;
using Hi.WpfPlus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Path = System.IO.Path;
using UITextBox = System.Windows.Controls.TextBox;
using UIUserControl = System.Windows.Controls.UserControl;

namespace HiNC_2025_win_desktop.Geom {
	/// <summary>
	/// Interaction logic for RuntimeGeomPanel.xaml
	/// 用于显示运行时几何文件的 UI 组件
	/// </summary>
	public partial class RuntimeGeomPanel :
		UIUserControl {
		/// <summary>
		/// Resolved from the application container in a field initializer, so App.ServiceProvider
		/// must be built before this control is created.
		/// </summary>
		private readonly ILogger<RuntimeGeomPanel> _logger =
			App.ServiceProvider.GetRequiredService<ILogger<RuntimeGeomPanel>>();
		private readonly LooseRunner _looseRunner;

		/// <summary>
		/// 底层基本目录
		/// </summary>
		public string? BaseDirectory { get; set; }

		/// <summary>
		/// Getter 代理方法
		/// </summary>
		public Func<CubeTreeFile?>? GetterFunc { get; set; }

		/// <summary>
		/// 根据内容更新的方法
		/// </summary>
		public Func<Task>? UpdateByContentFunc { get; set; }
		/// <summary>
		/// 初始化 RuntimeGeomPanel 实例
		/// </summary>
		public RuntimeGeomPanel() {
			InitializeComponent();

			// 初始化 LooseRunner
			_looseRunner = new LooseRunner(_logger);

			UpdateUI();
		}

		/// <summary>
		/// 使用 LooseRunner 触发延迟 UI 更新
		/// </summary>
		public void UpdateUI() {
			// Repeated calls are passed to LooseRunner instead of each refreshing the boxes at
			// once.
			_looseRunner.TryRun(token => {
				// 检查取消请求
				if (token.IsCancellationRequested) {
					return;
				}

				// 获取 CubeTreeFile 数据
				var cubeTreeFile = GetterFunc?.Invoke();

				// 更新 UI 控件
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => {
					// The getter runs inside the runner, but control access must go back through
					// the Dispatcher.
					FilePathTextBox.Text = cubeTreeFile?.SourceFile ?? string.Empty;
					// Reload is allowed only when there is a path to reload.
					ReloadButton.IsEnabled = !string.IsNullOrEmpty(cubeTreeFile?.SourceFile);
				});
			});
		}

		/// <summary>
		/// 浏览按钮点击事件处理
		/// </summary>
		private async void OnBrowseClick(object sender, RoutedEventArgs e) {
			try {
				// 使用 OpenFileDialog 获取文件路径
				var dialog = new OpenFileDialog {
					Filter = "Runtime Geometry Files (*.wct)|*.wct|All Files (*.*)|*.*",
					Title = "Select Runtime Geometry File"
				};

				if (dialog.ShowDialog() == true) {
					var filePath = dialog.FileName;
					// The chosen file is applied to the object the getter returns; with no object,
					// the selection is dropped silently.
					var cubeTreeFile = GetterFunc?.Invoke();
					if (cubeTreeFile != null) {
						// 检查是否在基本目录内
						if (!string.IsNullOrEmpty(this.BaseDirectory)
							&& PathUtil.IsDescendant(filePath, this.BaseDirectory)) {
							// 是子孙节点
							cubeTreeFile.BaseDirectory = this.BaseDirectory;
							// Inside BaseDirectory the path is stored relative, so the project
							// folder can move.
							cubeTreeFile.SourceFile = Path.GetRelativePath(this.BaseDirectory, filePath);
						}
						else {
							// 不是子孙节点
							cubeTreeFile.BaseDirectory = null;
							cubeTreeFile.SourceFile = filePath;
						}
						cubeTreeFile.LoadByFile();

						// 根据内容更新
						if (this.UpdateByContentFunc != null) {
							// The content callback runs before the file box is refreshed.
							await this.UpdateByContentFunc();
						}
						this._logger.LogInformation($"Successfully loaded file: {dialog.FileName}");
						UpdateUI();
					}
				}
			}
			catch (Exception ex) {
				// async void handler: an unlogged exception here would reach the dispatcher and
				// could end the app.
				this._logger.LogError(ex, "{Message}", ex.Message);
			}
		}

		/// <summary>
		/// 重新加载按钮点击事件处理
		/// </summary>
		private async void OnReloadClick(object sender, RoutedEventArgs e) {
			try {
				var cubeTreeFile = GetterFunc?.Invoke();
				if (cubeTreeFile != null && !string.IsNullOrEmpty(cubeTreeFile.SourceFile)) {
					// 重新加载文件
					cubeTreeFile.LoadByFile();

					// 根据内容更新
					if (this.UpdateByContentFunc != null) {
						await this.UpdateByContentFunc();
					}
					this._logger.LogInformation($"Successfully reloaded file: {cubeTreeFile.SourceFile}");
				}
			}
			catch (Exception ex) {
				this._logger.LogError(ex, "{Message}", ex.Message);
			}
		}

		/// <summary>
		/// 释放资源
		/// </summary>
		public void Dispose() {
			// 释放 LooseRunner
			_looseRunner?.Dispose();
		}
	}
}
