/*
 * Edits a tool house, a MachiningToolHouse of milling tools keyed by integer ids, inside a WPF
 * page. The house is shown in a DataGrid as one ToolViewModel per key from 1 to 1000. Picking a
 * row sets SelectedTool, which hands that tool to a shared StickToolPanel editor and clears the 3D
 * viewer's cache. Changes made in the panel are written back under the same key.
 * ObjectManagementButton loads or pastes whole houses through the ToolHouse setter and the two
 * object callbacks. Every change to the house must be followed by UpdateToolList, because
 * ToolListItems is a copy that is rebuilt from the house rather than a live view of it.
 */
using Hi.Disp;
using Hi.HiNcKits;
using Hi.Machining;
using Hi.Milling.Cutters.QuickCutters;
using Hi.Milling.MillingMachines;
using Hi.Milling.MillingToolPresets;
using Hi.Milling.Workpieces;
using Hi.Milling.MillingTools;
using Hi.MachiningProcs;
using Hi.NcMech.Solids;
using Hi.WpfPlus;
using HiNC_2025_win_desktop.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HiNC_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// ToolHousePage.xaml 的交互逻辑
    /// </summary>
    public partial class ToolHousePage : UserControl, INotifyPropertyChanged
    {
        // StickTool 配置面板
        private StickToolPanel StickToolPanel { get; set; }

        // 本地项目服务（用于获取加工项目）
        public LocalProjectService MachiningProjectService { get; set; }

        // 便捷属性：获取当前加工项目
        public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;

        // 当前目录，用于加载刀具预设
        public string BaseDirectory { get => StickToolPanel.BaseDirectory; set => StickToolPanel.BaseDirectory = value; }

        // 当前刀库
        private MachiningToolHouse _toolHouse;
        // The house the menu button's setter replaced last; a paste merges into it.
        private MachiningToolHouse _toolHouseBeforeSet;
        /// <summary>
        /// The page's current house. The getter returns the field. The setter also rebuilds
        /// ToolListItems, so code that reads the list right after an assignment sees the new house.
        /// </summary>
        public MachiningToolHouse ToolHouse
        {
            get => _toolHouse;
            set
            {
                // Every assignment rebuilds the list, even when the same house is set again.
                // The shown house is the project's, so a loaded house becomes the project's too.
                _toolHouse = value;
                // MachiningProject is null while MachiningProjectService is unset. In that case
                // the house is held only by this page.
                if (MachiningProject != null)
                    MachiningProject.MachiningToolHouse = value;
                OnPropertyChanged(nameof(ToolHouse));
                UpdateToolList();
            }
        }

        // 当前选中刀具
        private MillingTool _selectedTool;
        /// <summary>
        /// The grid selection drives this property, not the other way round. Setting it does not
        /// change the highlighted row; it only refreshes the editor panel and the viewer for the
        /// given tool, which may be null.
        /// </summary>
        public MillingTool SelectedTool
        {
            get => _selectedTool;
            set
            {
                _selectedTool = value;
                OnPropertyChanged(nameof(SelectedTool));
                // The editor is updated before the viewer cache is cleared, so both work from the
                // same _selectedTool value.
                UpdateToolEditor();
                UpdateViewer();
            }
        }

        // 刀库列表
        private ObservableCollection<ToolViewModel> ToolListItems { get; set; }

        // 用户服务
        private UserService UserService { get; }
        
        // 刀具在对象列表中的显示控制
        private MillingToolEditorDisplayee MillingToolEditorDisplayee { get; set; }

        // 日志记录器
        private readonly ILogger<ToolHousePage> _logger =
            App.ServiceProvider.GetRequiredService<ILogger<ToolHousePage>>();

        /// <summary>
        /// Builds the page. The service lookup, the XAML controls, the list collection and the
        /// display objects must exist in this order, because each later step reads the ones before
        /// it.
        /// </summary>
        public ToolHousePage()
        {
            // 获取UserService以检查物理引擎支持状态
            UserService = App.ServiceProvider.GetRequiredService<UserService>();
            
            // Creates the named XAML controls, such as ToolListDataGrid, ObjectManagementButton
            // and the menu items, that InitializeComponents and the code below use.
            InitializeComponent();
            
            // 初始化刀库列表集合
            ToolListItems = new ObservableCollection<ToolViewModel>();
            
            // 初始化组件
            InitializeComponents();
            
            // 初始化选择相关
            UpdateSelectionStatus();
            // ToolListItems is still empty here, so both batch menu items start disabled. The
            // shape-mode code below needs MillingToolEditorDisplayee, which InitializeComponents
            // has just created.
            UpdateBatchActionButtons();
            
            // 根据物理支持状态初始化刀具形状模式，并设置UI元素显示状态
            if (UserService?.EnablePhysics == true)
            {
                // 物理支持可用：使用详细物理碰撞形状（五轴版刀具）
                MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode 
                    = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.DetailPhysics;
                // The two shape menu items act as a pair of radio options, so their check marks
                // are set to match the mode that was just chosen.
                CutterDetailPhysicsShapeMenuItem.IsChecked = true;
                CutterSolidBoundingShapeMenuItem.IsChecked = false;
                
                // 显示详细物理碰撞形状菜单项
                CutterDetailPhysicsShapeMenuItem.Visibility = Visibility.Visible;
            }
            else
            {
                // 物理支持不可用：使用实体包围形状（3轴版刀具）
                MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode 
                    = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.SolidBounding;
                // Without physics, the detail-physics item is unchecked and then hidden, so
                // SolidBounding is the only mode the menu offers.
                CutterSolidBoundingShapeMenuItem.IsChecked = true;
                CutterDetailPhysicsShapeMenuItem.IsChecked = false;
                
                // 隐藏详细物理碰撞形状菜单项
                CutterDetailPhysicsShapeMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        // 初始化组件
        private void InitializeComponents()
        {
            // 初始化刀库
            _toolHouse = new MachiningToolHouse();
            
            // 设置数据绑定
            ToolListDataGrid.ItemsSource = ToolListItems;
            
            // 添加编辑结束事件处理程序
            ToolListDataGrid.CellEditEnding += ToolListDataGrid_CellEditEnding;

            // 初始化ObjectManagementButton
            ObjectManagementButton.TargetObjectGetter = () => _toolHouse;
            // Only a MachiningToolHouse is accepted. Other values are ignored and the current
            // house stays.
            ObjectManagementButton.TargetObjectSetter = (value) => 
            {
                if (value is MachiningToolHouse newToolHouse)
                {
                    // The house being replaced is remembered before the swap. OnObjectPasted needs
                    // it to put back the house the user was editing.
                    _toolHouseBeforeSet = _toolHouse;
                    ToolHouse = newToolHouse;
                }
            };
            // With no base directory and no set-file delegate, the button relies only on the
            // extension, load type and relative file set below.
            ObjectManagementButton.BaseDirectory = null;
            ObjectManagementButton.FileExtension = ".MachiningToolHouse";
            ObjectManagementButton.FileDescription = GetResource("ToolHouse_FileDescription");
            // Files are read as MachiningToolHouse, which is the only type the setter and both
            // callbacks act on.
            ObjectManagementButton.LoadType = typeof(MachiningToolHouse);
            ObjectManagementButton.EditorPanel = ToolListContentPresenter;
            ObjectManagementButton.RelFile = "MachiningToolHouse.xml";
            ObjectManagementButton.LoadResources = new object[] { };
            ObjectManagementButton.SetFileDelegate = null;
            // Loaded and pasted houses go to different handlers. A load replaces the house, while
            // a paste merges into the previous one.
            ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
            ObjectManagementButton.ObjectPasted += OnObjectPasted;

            // 初始化编辑显示对象
            MillingToolEditorDisplayee = new MillingToolEditorDisplayee();
            // The display flags copy the menu items' initial check state, so the viewer starts out
            // matching the menu.
            MillingToolEditorDisplayee.ShowCutter = ShowCutterMenuItem.IsChecked;
            MillingToolEditorDisplayee.ShowHolder = ShowHolderMenuItem.IsChecked;
            // A getter is passed rather than a tool, so the displayee always reads whatever
            // SelectedTool is when it draws.
            MillingToolEditorDisplayee.MillingToolGetter = () => SelectedTool;
            // From here on, the canvas draws through MillingToolEditorDisplayee, whose cache
            // UpdateViewer clears.
            ToolViewerCanvas.DispEngine.Displayee = MillingToolEditorDisplayee;

            // 绑定ToolBar到DispEngine
            RenderingToolBar.DispEngine = ToolViewerCanvas.DispEngine;

            // 创建 StickTool 面板（支持弹出窗口）
            StickToolPanel = new StickToolPanel();
            StickToolPanel.BaseDirectory = BaseDirectory;
            // The panel reports its edits through this event. OnStickToolChanged then writes the
            // edited tool back into the house.
            StickToolPanel.OnToolChanged += OnStickToolChanged;
        }

        // 对象加载后的回调
        private void OnObjectLoaded(object obj)
        {
            // Anything that is not a MachiningToolHouse is ignored.
            if (obj is MachiningToolHouse newToolHouse)
            {
                // The setter both makes the loaded house current and stores it in the project, if
                // there is one.
                ToolHouse = newToolHouse;
                RefreshToolList();
            }
        }

        // 对象粘贴后的回调
        private void OnObjectPasted(object obj)
        {
            // A pasted object of any other type is ignored.
            if (obj is MachiningToolHouse pastedToolHouse)
            {
                // 合并粘贴的刀库到当前刀库，每把刀具分配新的刀号
                // The menu button has already made the pasted house current, so the house shown
                // before it is brought back first and the pasted tools are merged into that.
                ToolHouse = _toolHouseBeforeSet;
                // The next id is taken from ToolListItems, which the setter on the line above has
                // just rebuilt from the restored house.
                int nextToolId = GetNextAvailableToolId();
                // Only keys 1 to 1000 of the pasted house are read. They are added in ascending
                // order under consecutive new ids that start after the highest listed id, skipping
                // ids the house already holds. For example, if the list ends at 7 and the pasted
                // keys are 2 and 5, they become 8 and 9. The keys are listed before adding, so a
                // house pasted into itself adds each tool once.
                foreach (int id in Enumerable.Range(1, 1000).Where(k => pastedToolHouse.ContainsKey(k)).ToList())
                {
                    while (_toolHouse.ContainsKey(nextToolId)) nextToolId++;
                    // The as cast gives null if Duplicate returns something other than a
                    // MillingTool. The key is then still taken, but UpdateToolList does not list
                    // it.
                    _toolHouse[nextToolId] = pastedToolHouse[id].Duplicate() as MillingTool;
                    nextToolId++;
                }
                
                // Rebuilds the rows so the merged tools appear under their new ids.
                RefreshToolList();
            }
        }

        // StickTool 配置改变事件处理
        private async void OnStickToolChanged()
        {
            // The handler is async void, so any exception is caught and logged here rather than
            // being left to escape.
            try
            {
                // 当前选中的刀具发生变化，更新刀库中的刀具
                if (SelectedTool != null && StickToolPanel.MillingTool != null)
                {
                    // 更新刀库中的刀具
                    int? selectedToolId = GetSelectedToolId();
                    // The id comes from the grid's selected row, so an edit is written back only
                    // while a row is selected and a house exists.
                    if (selectedToolId.HasValue && ToolHouse != null)
                    {
                        // The panel's tool replaces the one stored under the selected key. The row
                        // and _selectedTool are set directly, not through SelectedTool, so
                        // UpdateToolEditor does not run and the panel is not handed its own tool
                        // again.
                        ToolHouse[selectedToolId.Value] = StickToolPanel.MillingTool;
                        ((ToolViewModel)ToolListDataGrid.SelectedItem).Tool = _selectedTool = StickToolPanel.MillingTool;

                        // 更新对应的 ToolViewModel
                        UpdateSelectedToolNote();

                        // 更新视图
                        UpdateViewer();

                        // Completes at once; the method does no real asynchronous work.
                        await Task.CompletedTask;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The house may already hold the new tool even if a
                // later step threw.
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }
        
        // 更新刀库列表
        private void UpdateToolList()
        {
            // The list is rebuilt from scratch. New view models replace the old ones, so row check
            // states are not carried over.
            ToolListItems.Clear();
            
            if (ToolHouse != null)
            {
                // Only keys 1 to 1000 are scanned, so a tool stored under any other key never gets
                // a row.
                for (int id = 1; id <= 1000; id++)
                {
                    if (ToolHouse.ContainsKey(id))
                    {
                        // Entries that are not MillingTool instances, or are null, are skipped and
                        // get no row.
                        var tool = ToolHouse[id] as MillingTool;
                        if (tool != null)
                        {
                            // Each row keeps its key and tool; the key is what the other handlers
                            // use to find the entry in the house.
                            var vm = new ToolViewModel { Key = id, Tool = tool };
                            // 订阅 IsSelected 属性变化事件
                            vm.PropertyChanged += ToolListItem_PropertyChanged;
                            ToolListItems.Add(vm);
                        }
                    }
                }
            }
            // Row counts have changed, so the selection text and the batch items are refreshed.
            UpdateSelectionStatus();
        }

        // 内部方法：获取刀具的显示备注
        // 优先返回刀具的备注（Note），若为空则返回抽象备注
        internal static string GetDisplayNote(MillingTool tool)
        {
            // A null tool shows as an empty note.
            if (tool == null)
                return "";
            
            // 优先使用刀具备注
            if (!string.IsNullOrEmpty(tool.Note))
                return tool.Note;
            
            // 其次使用抽象备注
            return "#" + tool.AbstractNote;
        }

        // 更新当前选中刀具的备注显示
        private void UpdateSelectedToolNote()
        {
            // The row is found by the selected key, not by the tool reference, because the tool
            // under that key has just been replaced.
            int? toolId = GetSelectedToolId();
            if (toolId.HasValue && SelectedTool != null)
            {
                // 在列表中找到对应的 ToolViewModel 并更新
                var toolViewModel = ToolListItems.FirstOrDefault(x => x.Key == toolId.Value);
                if (toolViewModel != null)
                {
                    // 触发 DisplayNote 属性的属性更改事件
                    toolViewModel.OnPropertyChanged(nameof(ToolViewModel.DisplayNote));
                }
            }
        }

        // 更新刀具编辑器
        private void UpdateToolEditor()
        {
            // A null tool empties the editor area instead of showing a blank panel.
            if (SelectedTool != null)
            {
                // 显示在可折叠的 StickToolPanel 中
                StickToolPanel.MillingTool = SelectedTool;
                // The same panel instance is reused for every tool; only its MillingTool changes.
                ToolEditorContentPresenter.Content = StickToolPanel;
            }
            else
            {
                ToolEditorContentPresenter.Content = null;
            }
        }

        // 更新视图
        private void UpdateViewer()
        {
            // 清除显示对象中的缓存，使刀具被重新创建
            MillingToolEditorDisplayee?.ClearCache();
        }

        // 获取选中的刀号
        private int? GetSelectedToolId()
        {
            // Returns the key of the grid's current row, or null when nothing is selected or the
            // item is not a ToolViewModel.
            if (ToolListDataGrid.SelectedItem is ToolViewModel selectedTool)
            {
                return selectedTool.Key;
            }
            return null;
        }

        // 获取下一个可用的刀号
        private int GetNextToolId()
        {
            // Without a house the first id is 1.
            if (ToolHouse == null)
            {
                return 1;
            }
            // The next id is one past the highest listed id, and gaps are not reused. For example,
            // keys 1, 2 and 5 give 6. An empty list gives 1. An id held by an unlisted entry is
            // skipped.
            int id = ToolListItems.Count == 0 ? 1 : ToolListItems.Max(x => x.Key) + 1;
            while (ToolHouse.ContainsKey(id)) id++;
            return id;
        }

        // 创建刀具
        private void CreateToolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 确保刀库存在
                if (ToolHouse == null)
                {
                    // Going through the setter also stores the new house in the project and
                    // rebuilds the list.
                    ToolHouse = new MachiningToolHouse();
                }

                // 生成新的刀号
                int newToolId = GetNextToolId();

                // 创建新刀具
                var newTool = new MillingTool
                {
                    Note = GetResource("ToolHouse_NewToolNote")
                };

                // 添加到刀库
                ToolHouse[newToolId] = newTool;

                // 刷新刀库列表
                UpdateToolList();

                // 选择新创建的刀具
                var createdTool = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
                if (createdTool != null)
                {
                    // Selecting the new row raises SelectionChanged, which sets SelectedTool and
                    // opens the tool in the editor.
                    ToolListDataGrid.SelectedItem = createdTool;
                    // 移动视线到模型中心，使新刀具立即可见
                    ToolViewerCanvas?.DispEngine?.SetViewToHomeView();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 列表选择改变事件
        private void ToolListDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (ToolListDataGrid.SelectedItem is ToolViewModel selectedTool)
                {
                    // The row's tool becomes the edited tool; a cleared selection below empties
                    // the editor.
                    SelectedTool = selectedTool.Tool;
                    // 移动视线到模型中心，使选中的刀具立即可见
                    ToolViewerCanvas?.DispEngine?.SetViewToHomeView();
                }
                else
                {
                    SelectedTool = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the previous editor content stays in place.
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 刀号编辑结束事件
        private void ToolListDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Handles commits to the id column: a valid new id moves the tool to that key in the
            // house, and a taken, non-numeric or out-of-range id cancels the edit.
            try
            {
                // 检查是否是刀号列
                if (e.EditAction == DataGridEditAction.Commit && e.Column.Header?.ToString() == GetResource("ToolHouse_ToolID"))
                {
                    // 获取编辑后的值
                    if (e.EditingElement is TextBox editTextBox)
                    {
                        var toolViewModel = e.Row.Item as ToolViewModel;
                        if (toolViewModel != null)
                        {
                            // 尝试将编辑后的值转换为整数
                            // Only ids 1 to 1000 are listed, so any other id is refused.
                            if (int.TryParse(editTextBox.Text, out int newToolId) && newToolId is >= 1 and <= 1000)
                            {
                                // 检查刀号是否已存在
                                int oldToolId = toolViewModel.Key;
                                // Another tool already holds the id, so the edit is refused.
                                // Typing a row's own id again is not counted as a clash and falls
                                // through to the move below.
                                if (ToolHouse != null && ToolHouse.ContainsKey(newToolId) && newToolId != oldToolId)
                                {
                                    // 刀号已存在，取消编辑
                                    _logger.LogInformation(string.Format(GetResource("ToolHouse_ToolIDExists"), newToolId));
                                    // Cancelling makes the grid drop the typed text and keep the
                                    // old id.
                                    e.Cancel = true;
                                    return;
                                }
                                else if (ToolHouse != null && ToolHouse.ContainsKey(oldToolId))
                                {
                                    // 更新刀库中的刀号
                                    var tool = ToolHouse[oldToolId];
                                    // The old key is removed before the new one is written. When
                                    // the id is unchanged, for example 5 to 5, the tool is
                                    // therefore added back rather than deleted.
                                    ToolHouse.Remove(oldToolId);
                                    ToolHouse[newToolId] = tool;
                                    
                                    // 更新当前项的刀号
                                    toolViewModel.Key = newToolId;
                                    
                                    // 重新选择更新后的项
                                    UpdateToolList();
                                    // The list was rebuilt, so the row for the new id is a new
                                    // object and has to be found again before it can be selected.
                                    var updatedTool = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
                                    if (updatedTool != null)
                                    {
                                        ToolListDataGrid.SelectedItem = updatedTool;
                                    }
                                }
                            }
                            else
                            {
                                // 输入无效，取消编辑并恢复原始值
                                _logger.LogInformation(GetResource("ToolHouse_InvalidToolID"));
                                // For example, "abc", "0" or "1001" is refused and the old id
                                // stays.
                                e.Cancel = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                // An edit that throws is also cancelled, so the grid does not show an id the house
                // may not hold.
                e.Cancel = true;
            }
        }

        // 复制刀具
        private void DuplicateToolMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the selected row's tool under the next free id and selects the copy.
                int? selectedToolId = GetSelectedToolId();
                if (selectedToolId.HasValue && ToolHouse != null && ToolHouse.ContainsKey(selectedToolId.Value))
                {
                    var sourceTool = ToolHouse[selectedToolId.Value] as MillingTool;
                    if (sourceTool != null)
                    {
                        // 生成新的刀号
                        int newToolId = GetNextToolId();
                        
                        // 复制刀具
                        var duplicatedTool = sourceTool.Duplicate() as MillingTool;
                        if (duplicatedTool != null)
                        {
                            // The copy's note gets the localized copy suffix, so it can be told
                            // apart from the source in the list.
                            duplicatedTool.Note = $"{sourceTool.Note} - {GetResource("ToolHouse_Copy")}";
                            ToolHouse[newToolId] = duplicatedTool;
                        }
                        
                        // 刷新刀库列表
                        UpdateToolList();
                        
                        // 选择复制的刀具
                        var duplicatedToolVM = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
                        // If Duplicate did not return a MillingTool, nothing was stored, no row
                        // has the new id and the selection stays as it was.
                        if (duplicatedToolVM != null)
                        {
                            ToolListDataGrid.SelectedItem = duplicatedToolVM;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 删除刀具
        private void DeleteToolMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int? selectedToolId = GetSelectedToolId();
                // Removes the selected tool only after the user confirms.
                if (selectedToolId.HasValue && ToolHouse != null && ToolHouse.ContainsKey(selectedToolId.Value))
                {
                    // 确认删除
                    var result = MessageBox.Show(
                        GetResource("ToolHouse_ConfirmDelete"),
                        GetResource("ToolHouse_Confirmation"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Answering No leaves the house and the selection untouched.
                    if (result == MessageBoxResult.Yes)
                    {
                        // 删除刀具
                        ToolHouse.Remove(selectedToolId.Value);
                        
                        // 刷新刀库列表
                        UpdateToolList();
                        
                        // 清空刀具编辑器
                        SelectedTool = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 视图菜单项选中事件
        private void ShowCutterMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            // These handlers can run before InitializeComponents has created the displayee; the
            // null check makes such calls do nothing.
            if (MillingToolEditorDisplayee != null)
            {
                MillingToolEditorDisplayee.ShowCutter = true;
            }
        }

        // 视图菜单项取消选中事件
        private void ShowCutterMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            if (MillingToolEditorDisplayee != null)
            {
                // Hides the cutter while the menu item is unchecked; the holder setting is left as
                // it is.
                MillingToolEditorDisplayee.ShowCutter = false;
            }
        }

        // 显示控制事件（刀柄）
        private void ShowHolderMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            if (MillingToolEditorDisplayee != null)
            {
                // Shows the holder again; the cutter setting is left as it is.
                MillingToolEditorDisplayee.ShowHolder = true;
            }
        }

        // 显示控制事件（刀柄）
        private void ShowHolderMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            if (MillingToolEditorDisplayee != null)
            {
                // Hides the holder while the menu item is unchecked.
                MillingToolEditorDisplayee.ShowHolder = false;
            }
        }

        // 刀具形状模式改变事件
        private void CutterShapeMode_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves both shape items; the sender tells which mode to apply.
            if (MillingToolEditorDisplayee?.MillingCutterEditorDisplayee != null)
            {
                var menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    // 取消所有选项的选中状态
                    CutterSolidBoundingShapeMenuItem.IsChecked = false;
                    CutterDetailPhysicsShapeMenuItem.IsChecked = false;
                    
                    // 选中当前选项
                    menuItem.IsChecked = true;
                    
                    // 根据菜单项设置形状模式
                    if (menuItem == CutterSolidBoundingShapeMenuItem)
                    {
                        MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode 
                            = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.SolidBounding;
                    }
                    else if (menuItem == CutterDetailPhysicsShapeMenuItem)
                    {
                        MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode 
                            = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.DetailPhysics;
                    }
                }
            }
        }

        // 刀柄可视化选项改变事件
        private void HolderOption_Changed(object sender, RoutedEventArgs e)
        {
            // One handler serves all three holder options. It reads every check state each time,
            // so the displayee always matches the whole menu, whichever item was clicked.
            if (MillingToolEditorDisplayee?.HolderEditorDisplayee != null)
            {
                MillingToolEditorDisplayee.HolderEditorDisplayee.ShowGeomAnchor = ShowGeomAnchorMenuItem.IsChecked;
                MillingToolEditorDisplayee.HolderEditorDisplayee.ShowSpindleBuckle = ShowSpindleBuckleMenuItem.IsChecked;
                MillingToolEditorDisplayee.HolderEditorDisplayee.ShowCutterBuckle = ShowCutterBuckleMenuItem.IsChecked;
            }
        }

        // 刀柄渲染模式改变事件
        private void HolderRenderingMode_Click(object sender, RoutedEventArgs e)
        {
            // Works like the shape-mode handler, but with three rendering options for the holder:
            // solid, edge or hidden.
            if (MillingToolEditorDisplayee?.HolderEditorDisplayee != null)
            {
                var menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    // 取消所有渲染模式的选中状态
                    HolderRenderingSolidMenuItem.IsChecked = false;
                    HolderRenderingEdgeMenuItem.IsChecked = false;
                    HolderRenderingHideMenuItem.IsChecked = false;
                    
                    // 选中当前选项
                    menuItem.IsChecked = true;
                    
                    // 根据菜单项设置渲染模式
                    if (menuItem == HolderRenderingSolidMenuItem)
                    {
                        MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Solid;
                    }
                    else if (menuItem == HolderRenderingEdgeMenuItem)
                    {
                        MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Edge;
                    }
                    else if (menuItem == HolderRenderingHideMenuItem)
                    {
                        MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Hide;
                    }
                }
            }
        }

        // 获取资源字符串
        private string GetResource(string key)
        {
            // Looks up a localized string among the application resources.
            try
            {
                // FindResource throws when the key is missing, and the cast throws when the
                // resource is not a string.
                return (string)Application.Current.FindResource(key);
            }
            catch
            {
                // Either failure falls back to the key itself, so callers always get some text to
                // show.
                return key; // 如果资源不存在，返回键名
            }
        }
        
        // 属性更改事件
        public event PropertyChangedEventHandler PropertyChanged;
        
        // 触发属性更改
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Notifies bindings that read ToolHouse or SelectedTool from this page.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // ===== 批量操作相关方法 =====
        
        // 响应行选中状态变化（通过属性变化事件）
        private void ToolListItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter here; other property changes on a row are ignored.
            if (e.PropertyName == nameof(ToolViewModel.IsSelected))
            {
                UpdateSelectionStatus();
            }
        }

        // 更新选中状态显示
        private void UpdateSelectionStatus()
        {
            // Counts checked rows, not the grid's highlighted row.
            int selectedCount = ToolListItems.Count(x => x.IsSelected);
            int totalCount = ToolListItems.Count;
            
            if (selectedCount == 0)
            {
                // No checked rows shows no status text at all.
                SelectionStatusTextBlock.Text = "";
            }
            else
            {
                // For example, 2 checked rows out of 5 show the localized label followed by ":
                // 2/5".
                SelectionStatusTextBlock.Text = $"{GetResource("ToolHouse_Selected")}: {selectedCount}/{totalCount}";
            }

            // 更新批量操作菜单项的启用状态
            BatchDuplicateMenuItem.IsEnabled = selectedCount > 0;
            // Batch actions are enabled only while at least one row is checked.
            BatchDeleteMenuItem.IsEnabled = selectedCount > 0;
        }

        // 点击行复选框时更新显示
        private void ToolListDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查是否点击了复选框
            var element = e.OriginalSource as FrameworkElement;
        }

        // 全选按钮点击
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets each row's flag; the status text is refreshed through
            // ToolListItem_PropertyChanged, not by a direct call here.
            try
            {
                foreach (var tool in ToolListItems)
                {
                    tool.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 反选按钮点击
        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears every row's check, which disables the batch items through the same route.
                foreach (var tool in ToolListItems)
                {
                    tool.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 批量复制按钮点击
        private void BatchDuplicateButton_Click(object sender, RoutedEventArgs e)
        {
            // Copies every checked tool into consecutive new ids that start after the highest
            // listed id.
            try
            {
                if (ToolHouse == null)
                    return;

                // The checked rows are copied into a list first, so tools added during the loop
                // are not iterated.
                var selectedTools = ToolListItems.Where(x => x.IsSelected).ToList();
                if (selectedTools.Count == 0)
                    return;

                // The first id is found once and then only incremented. For example, with keys 1,
                // 2 and 5 and rows 1 and 5 checked, the copies get 6 and 7.
                int nextToolId = GetNextToolId();
                
                foreach (var selectedTool in selectedTools)
                {
                    if (ToolHouse.ContainsKey(selectedTool.Key))
                    {
                        var sourceTool = ToolHouse[selectedTool.Key] as MillingTool;
                        if (sourceTool != null)
                        {
                            // 复制刀具
                            var duplicatedTool = sourceTool.Duplicate() as MillingTool;
                            if (duplicatedTool != null)
                            {
                                duplicatedTool.Note = $"{sourceTool.Note} - {GetResource("ToolHouse_Copy")}";
                                ToolHouse[nextToolId] = duplicatedTool;
                                // The id advances only when a copy was stored, so a failed copy
                                // does not leave a gap.
                                nextToolId++;
                            }
                        }
                    }
                }
                
                // 刷新刀库列表
                UpdateToolList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 批量删除按钮点击
        private void BatchDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ToolHouse == null)
                    return;

                // The checked rows are captured before any removal, since UpdateToolList later
                // replaces all rows.
                var selectedTools = ToolListItems.Where(x => x.IsSelected).ToList();
                if (selectedTools.Count == 0)
                    return;

                // 确认删除
                var result = MessageBox.Show(
                    string.Format(GetResource("ToolHouse_ConfirmBatchDelete"), selectedTools.Count),
                    GetResource("ToolHouse_Confirmation"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // 删除选中的刀具
                    foreach (var selectedTool in selectedTools)
                    {
                        // Keys that are already gone are skipped, so a stale row cannot make
                        // Remove fail.
                        if (ToolHouse.ContainsKey(selectedTool.Key))
                        {
                            ToolHouse.Remove(selectedTool.Key);
                        }
                    }
                    
                    // 刷新刀库列表
                    UpdateToolList();
                    
                    // 清空刀具编辑器
                    SelectedTool = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // 更新批量操作按钮的启用状态
        private void UpdateBatchActionButtons()
        {
            // Returns 0 when ToolListItems is null, so the call is safe before the collection
            // exists.
            int selectedCount = ToolListItems?.Count(t => t.IsSelected) ?? 0;
            BatchDuplicateMenuItem.IsEnabled = selectedCount > 0;
            BatchDeleteMenuItem.IsEnabled = selectedCount > 0;
        }

        // 刷新刀库列表
        private void RefreshToolList()
        {
            // Same rebuild as UpdateToolList; used after loading and pasting.
            UpdateToolList();
        }

        // 获取下一个可用的刀号（考虑所有现有刀号）
        private int GetNextAvailableToolId()
        {
            // Uses the same rule as GetNextToolId: one past the highest listed id, or 1 when the
            // list is empty, skipping ids held by unlisted entries.
            if (_toolHouse == null)
            {
                // Without a house the first id is 1.
                return 1;
            }
            int id = ToolListItems.Count == 0 ? 1 : ToolListItems.Max(x => x.Key) + 1;
            while (_toolHouse.ContainsKey(id)) id++;
            // The result is only a starting point. OnObjectPasted still checks each id it uses
            // against the house.
            return id;
        }

    }
}
