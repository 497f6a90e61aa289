using Hi.Disp;
using Hi.Geom;
using Hi.WpfPlus.Disp;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Geom {
	/// <summary>
	/// Interaction logic for GeometryManagementWindow.xaml
	/// 几何信息管理窗口
	/// </summary>
	public partial class GeometryManagementWindow : Window {
		private DispEngine? _dispEngine;
		private RenderingCanvas? _renderingCanvas;
		/// <summary>
		/// Set on the UI thread; a preview of a geometry that has since been replaced is dropped.
		/// </summary>
		private IStlSource? _currentGeometry;
		/// <summary>Counts previews, so only the latest one sets the display.</summary>
		private int _previewVersion;

		public GeometryManagementWindow() {
			InitializeComponent();

			// 初始化预览窗格
			InitializePreviewPane();

			// 初始化几何管理面板
			SetupGeometryManagementPanel();
		}

		/// <summary>
		/// 初始化预览窗格
		/// </summary>
		private void InitializePreviewPane() {
			// 创建 RenderingCanvas
			_renderingCanvas = new RenderingCanvas();
			_dispEngine = _renderingCanvas.DispEngine;

			// 订阅 Loaded 事件，在渲染界面加载后调用 SetViewToIsometricView
			_renderingCanvas.Loaded += (s, e) => {
				// Runs on Loaded so the view is set only once the canvas is in the visual tree.
				_dispEngine.SetViewToIsometricView();
			};

			// 将 RenderingCanvas 添加到预览容器
			PreviewContainer.Content = _renderingCanvas;
		}

		/// <summary>
		/// 设置几何管理面板
		/// </summary>
		private void SetupGeometryManagementPanel() {
			// 直接使用示例几何体
			_currentGeometry = new Box3d(-50, -50, -50, 50, 50, 50);
			geometryManagementPanel.GetterFunc = () => _currentGeometry;
			// The panel calls this when the user picks a new geometry; the preview follows it on a
			// worker thread.
			geometryManagementPanel.SetterFunc = async (geometry) => {
				_currentGeometry = geometry;
				await UpdatePreview(geometry);
			};

			// 设置实时更新回调
			geometryManagementPanel.UpdateByContentFunc = async () => {
				await UpdatePreview(_currentGeometry);
			};

			// 初始化 UI 状态
			Dispatcher.Invoke(geometryManagementPanel.UpdateUI);
			// Dispatcher.Invoke on the UI thread runs the delegate at once; the async lambda is
			// not awaited, so the constructor does not wait for the preview.
			Dispatcher.Invoke(async () => await UpdatePreview(_currentGeometry));

			// 更新一次预览
			UpdatePreview(_currentGeometry);
		}

		/// <summary>
		/// 更新预览
		/// </summary>
		private async Task UpdatePreview(IStlSource? geometry) {
			// A null geometry clears the display instead of leaving the previous shape visible.
			int version = ++_previewVersion;
			if (_dispEngine != null && geometry != null) {
				// GetStl may be slow, so it runs off the UI thread; the display is set back on the
				// UI thread, unless a newer preview has started. A null result also clears it.
				var stl = await Task.Run(() => geometry.GetStl());
				if (version != _previewVersion) return;
				if (stl != null) {
					_dispEngine.Displayee = new NativeTopoStld(stl);
				} else {
					_dispEngine.Displayee = null;
				}
			} else if (_dispEngine != null) {
				_dispEngine.Displayee = null;
			}
		}
	}
}
