/*
 * Shows and edits the list of STL sources held by a GeomCombination that the host supplies through
 * GetterFunc. Each source gets a GeometryManagementPanel, and the list also shows the total
 * triangle count and bounding box of the combined mesh. Add, remove, clear and per-panel edits
 * change StlSources directly and then call HandleContentUpdated. That method clears the
 * combination's STL cache, runs the optional host callback and rebuilds the view. UpdateUICore
 * reuses a panel whenever its source object is still in the list, so only new sources get new
 * panels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Hi.Geom;
using MessageBox = System.Windows.MessageBox;

namespace HiNC_2025_win_desktop.Geom
{
    /// <summary>
    /// GeomCombination 控件，用于可视化对 GeomCombination 对象的操作
    /// </summary>
    public partial class GeomCombinationControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// 用于包装每个几何体控件及其在 GeomCombination 中的索引的类
        /// </summary>
        public class GeometryItem
        {
            /// <summary>
            /// Position of the source in StlSources; UpdateUICore rewrites it on every refresh, so
            /// it is only valid until the list changes again.
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// Matched by reference in UpdateUICore to decide whether this item and its panel can
            /// be reused.
            /// </summary>
            public IGetStl Geometry { get; set; }
            public System.Windows.Controls.UserControl Control { get; set; }

            public GeometryItem(int index, IGetStl geometry, System.Windows.Controls.UserControl control)
            {
                Index = index;
                Geometry = geometry;
                Control = control;
            }
        }
        /// <summary>
        /// 获取 GeomCombination 对象的委托
        /// </summary>
        public Func<GeomCombination> GetterFunc { get; set; }

        /// <summary>
        /// 当内容（Stl）发生变化时候的回调函数
        /// 用于外部脚本级别的逻辑更新，不是必须
        /// </summary>
        public System.Func<Task> UpdateByContentFunc { get; set; } = null;

        /// <summary>
        /// 控件ID
        /// </summary>
        public string ControlId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Calls GetterFunc on every access, so it can return a different object each time, and it
        /// is null when GetterFunc is unset.
        /// </summary>
        private GeomCombination GeomCombination
        {
            get
            {
                return GetterFunc?.Invoke();
            }
        }

        /// <summary>
        /// Guards against re-entry, so an UpdateUI triggered while a rebuild is already running
        /// returns without doing anything.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// BoundingBoxControl reads this field through a closure, so assigning a new box here and
        /// calling BoundingBoxControl.UpdateUI is enough to refresh it.
        /// </summary>
        private Box3d _boundingBox = null;
        
        // 动态集合来管理几何体项目
        private ObservableCollection<GeometryItem> _geometryItems = new ObservableCollection<GeometryItem>();
        
        // 日志记录器
        private readonly ILogger<GeomCombinationControl> _logger = App.ServiceProvider.GetRequiredService<ILogger<GeomCombinationControl>>();

        public GeomCombinationControl()
        {
            this.InitializeComponent();
            
            // 初始化边界框
            _boundingBox = new Box3d();
            
            // 设置ItemsControl的数据源
            GeometriesItemsControl.ItemsSource = _geometryItems;
            
            // 配置各个控件的委托
            ConfigureControls();
        }

        private void ConfigureControls()
        {
            // 配置边界框控件
            BoundingBoxControl.GetterFunc = () => _boundingBox;
        }

        public void UpdateUI()
        {
            // Invoke runs synchronously on the UI thread, so callers on background threads block
            // until the rebuild finishes.
            Dispatcher.Invoke(UpdateUICore);
        }

        private void UpdateUICore()
        {
            // With no combination, the existing items and text are left as they are rather than
            // cleared.
            if(_isUpdating || GeomCombination == null)
                return;

            try
            {
                _isUpdating = true;

                // 收集当前几何体项目，保持现有控件
                var currentItems = new List<GeometryItem>();
                
                // 处理StlSources
                if (GeomCombination.StlSources != null)
                {
                    for (int i = 0; i < GeomCombination.StlSources.Count; i++)
                    {
                        var stlSource = GeomCombination.StlSources[i];
                        // Reference equality: a source swapped in by a panel's SetterFunc is a new
                        // object, so it gets a new panel on the next refresh.
                        var existingItem = _geometryItems.FirstOrDefault(item => 
                            item.Geometry == stlSource);
                        
                        if (existingItem != null)
                        {
                            // 更新索引
                            existingItem.Index = i;
                            currentItems.Add(existingItem);
                        }
                        else
                        {
                            // 创建新的几何体控件
                            var control = CreateControlForGeometry(stlSource, i);
                            if (control != null)
                            {
                                currentItems.Add(new GeometryItem(i, stlSource, control));
                            }
                        }
                    }
                }

                // 更新ObservableCollection
                _geometryItems.Clear();
                // Clearing and re-adding sets the display order to the order of StlSources; for
                // example, removing index 0 of three shifts the rest to 0 and 1.
                foreach (var item in currentItems)
                {
                    _geometryItems.Add(item);
                }

                // 更新三角形数量和边界框
                var stl = GeomCombination.GetStl();
                if (stl != null)
                {
                    // A mesh whose Tris is null is shown as 0 triangles.
                    TotalTriangleCountTextBlock.Text = stl.Tris?.Count.ToString() ?? "0";
                    _boundingBox = GeomUtil.GetBox3d(stl);
                    BoundingBoxControl.UpdateUI();
                }
                else
                {
                    TotalTriangleCountTextBlock.Text = "0";
                    // An empty or missing mesh resets the displayed box to a default Box3d.
                    _boundingBox = new Box3d();
                    BoundingBoxControl.UpdateUI();
                }
            }
            finally
            {
                // Resetting the guard in finally keeps later refreshes working even when GetStl or
                // a panel throws.
                _isUpdating = false;
            }
        }

        private System.Windows.Controls.UserControl CreateControlForGeometry(IGetStl stlSource, int index)
        {

            // The closures capture the source object itself, not its index, so they stay tied to
            // it after other entries are removed.
            GeometryManagementPanel control = new GeometryManagementPanel
            {
                GetterFunc = () => stlSource as IStlSource,
                SetterFunc = async (geometry) =>
                {
                    if(geometry != null && GeomCombination != null)
                    {
                        // Looks up the current position because earlier removals may have shifted
                        // it; if the source is no longer in the list, the edit is dropped.
                        int currentIndex = GeomCombination.StlSources.IndexOf(stlSource as IStlSource);
                        if (currentIndex < 0)
                            return;
                        GeomCombination.StlSources[currentIndex] = geometry;
                        await HandleContentUpdated();
                    }
                },
                UpdateByContentFunc = async () =>
                {
                    if (GeomCombination != null)
                    {
                        // Content changes inside a panel still go through the cache clear and host
                        // callback.
                        await HandleContentUpdated();
                    }
                }
            };
            control.UpdateUI();
            
            return control;
        }
        
        // 事件处理程序
        private async void AddGeometry_Click(object sender, RoutedEventArgs e)
        {
            if (GeomCombination == null)
                return;

            try
            {
                // 添加一个默认的几何体源
                var newStlSource = new Box3d(-50, -50, -50, 50, 50, 50);
                // Adds a default box spanning -50 to 50 on each axis, which is a cube 100 units on
                // a side.
                GeomCombination.StlSources.Add(newStlSource);
                await HandleContentUpdated();
                UpdateUI();
            }
            catch (Exception ex)
            {
                // Exceptions from the add, including any thrown by the host callback, are logged
                // instead of escaping the async void handler.
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        private async void RemoveGeometry_Click(object sender, RoutedEventArgs e)
        {
            if(GeomCombination == null)
                return;

            // 获取索引
            if ((sender as System.Windows.Controls.Button)?.Tag is int index && index >= 0 && index < GeomCombination.StlSources.Count)
            {
                // The button's Tag must be an int within range; otherwise nothing is removed.
                GeomCombination.StlSources.RemoveAt(index);
                await HandleContentUpdated();
                UpdateUI();
            }
        }

        private async void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if(GeomCombination == null)
                return; 

            // Both strings come from application resources, and FindResource throws if either key
            // is missing.
            string msg = (string)System.Windows.Application.Current.FindResource("GeometryManagement_ClearConfirm");
            string title = (string)System.Windows.Application.Current.FindResource("GeometryManagement_ClearConfirm_Title");
            var result = MessageBox.Show(msg, title,
                MessageBoxButton.YesNo, MessageBoxImage.Question);
                
            if (result == MessageBoxResult.Yes)
            {
                // Only runs when the user confirms with Yes.
                GeomCombination.StlSources.Clear();
                await HandleContentUpdated();
                UpdateUI();
            }
        }
        
        /// <summary>
        /// The cache is cleared first so that the callback and the following refresh see a mesh
        /// recomputed from the changed StlSources.
        /// </summary>
        private async Task HandleContentUpdated()
        {
            // 在内部逻辑里内容变化了，清除GeomCombination的Stl缓存
            GeomCombination?.CleanStlCache();

            if(UpdateByContentFunc != null)
            {
                await UpdateByContentFunc();
            }

            UpdateUI();
        }
    }
}
