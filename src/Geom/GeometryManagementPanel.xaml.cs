/*
 * Lets the user pick the kind of geometry an owner holds and edit it in a type-specific
 * sub-control shown in contentPresenter. The owner supplies GetterFunc and SetterFunc to read and
 * replace the current IStlSource, plus UpdateByContentFunc, which is handed on to every
 * sub-control. A combo box selection writes a default geometry of the chosen type through
 * SetterFunc and swaps the sub-control. UpdateUI and UpdateContentPanel work the other way,
 * rebuilding the selection and sub-control from whatever GetterFunc returns. The conversion menu
 * wraps the current geometry in a TransformationGeom or GeomCombination, or unwraps it again.
 */
using Serilog;
using Hi.Geom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Geom
{
    /// <summary>
    /// GeometryManagementPanel.xaml 的交互逻辑
    /// </summary>
    public partial class GeometryManagementPanel : UserControl
    {
        /// <summary>
        /// Stays true until OnApplyTemplate runs; while true, a selection whose tag already matches
        /// the current geometry's type only redisplays that geometry instead of replacing it.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// True only while UpdateUI runs, so a nested UpdateUI call returns at once; it is reset in
        /// a finally block so an exception cannot leave it set.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Resolved from App.ServiceProvider when the control is constructed, so the provider must
        /// already hold a logger registration or construction throws.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<GeometryManagementPanel> _logger = App.ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<GeometryManagementPanel>>();

        // 外部状态
        public string BaseDirectory { get; set; }
        /// <summary>
        /// Invoked afresh at every check instead of cached, so each check after an awaited
        /// SetterFunc sees the owner's latest geometry; while it is null, UpdateUI does nothing.
        /// </summary>
        public Func<IStlSource> GetterFunc { get; set; }
        /// <summary>
        /// Receives null for the "None" type; when this is unset, the selection and conversion
        /// handlers still swap sub-controls but leave the geometry unchanged.
        /// </summary>
        public Func<IStlSource, Task> SetterFunc { get; set; }
        /// <summary>
        /// Never called by this panel itself; it is only copied into each sub-control the panel
        /// creates.
        /// </summary>
        public Func<Task> UpdateByContentFunc { get; set; }

        /// <summary>隐藏转换菜单</summary>
        public bool HideConversionMenu
        {
            // Reads false while btnConversion is null, because null is not equal to Collapsed.
            get => btnConversion?.Visibility == Visibility.Collapsed;
            set
            {
                // A value set before the named elements exist is dropped, not remembered, so set
                // these properties after construction.
                if (btnConversion != null)
                {
                    btnConversion.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>隐藏变换转换按钮</summary>
        public bool HideTransformationConversion
        {
            // Same pattern as HideConversionMenu, applied to the transformation entry of the
            // conversion menu.
            get => transformMenuItem?.Visibility == Visibility.Collapsed;
            set
            {
                if (transformMenuItem != null)
                {
                    transformMenuItem.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>隐藏组合转换按钮</summary>
        public bool HideCombinationConversion
        {
            // Same pattern, applied to the combination entry of the conversion menu.
            get => combineMenuItem?.Visibility == Visibility.Collapsed;
            set
            {
                if (combineMenuItem != null)
                {
                    combineMenuItem.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>是否显示 ExtendedCylinder 几何类型</summary>
        public bool EnableExtendedCylinder
        {
            // Looks for the combo box item whose Tag text is "ExtendedCylinder"; reads false when
            // the combo box or that item is absent.
            get => geometryTypeComboBox?.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag.ToString() == "ExtendedCylinder")?.Visibility == Visibility.Visible;
            set
            {
                // The setter only toggles the item's visibility and does not change the current
                // selection.
                var extendedCylinderItem = geometryTypeComboBox?.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag.ToString() == "ExtendedCylinder");
                if (extendedCylinderItem != null)
                {
                    extendedCylinderItem.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// InitializeComponent creates the named XAML elements that the Hide* and Enable*
        /// properties depend on.
        /// </summary>
        public GeometryManagementPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 在模板应用后设置初始化标志
        /// </summary>
        public override void OnApplyTemplate()
        {
            // UpdateConversionButton runs before the flag is cleared, so the menu headers match
            // the geometry before normal selection handling begins.
            base.OnApplyTemplate();
            // 确保在模板应用后初始化组件状态
            UpdateConversionButton();
            _isInitializing = false;
        }
        private string GetResource(string key)
        {
            try
            {
                // FindResource throws for a missing key and the cast throws for a non-string
                // resource; both fall to the catch, so the UI shows the key itself, e.g.
                // "GeometryManagement_Information" as a caption.
                return (string)Application.Current.FindResource(key);
            }
            catch
            {
                return key; // 如果找不到资源，返回键名作为后备
            }
        }

        /// <summary>
        /// 更新UI
        /// </summary>
        public async Task UpdateUI()
        {
            // Skips when another UpdateUI is in progress or no getter is set.
            if (_isUpdating || GetterFunc == null)
            {
                return;
            }

            try
            {
                _isUpdating = true;

                // 获取当前几何对象
                var geometry = GetterFunc();

                // 更新类型选择框
                if (geometry != null)
                {
                    // Maps the geometry to a tag string and selects the first item whose Tag
                    // matches; setting SelectedItem raises GeometryTypeComboBox_SelectionChanged.
                    string geometryTypeName = GetGeometryTypeName(geometry);
                    foreach (ComboBoxItem item in geometryTypeComboBox.Items)
                    {
                        if (item.Tag.ToString() == geometryTypeName)
                        {
                            geometryTypeComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }

                // 更新内容面板
                await UpdateContentPanel();

                // 更新转换按钮状态
                UpdateConversionButton();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// 几何类型选择变更事件
        /// </summary>
        private async void GeometryTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection (SelectedItem null) is ignored.
            if (geometryTypeComboBox.SelectedItem is not ComboBoxItem selectedItem)
            {
                return;
            }

            try
            {
                var currentGeometry = GetterFunc?.Invoke();
                var selectedTag = selectedItem.Tag.ToString();

                // 如果是初始化过程中且无需更改类型，则只更新内容面板
                if (_isInitializing && currentGeometry != null && GetGeometryTypeName(currentGeometry) == selectedTag)
                {
                    await UpdateContentPanel();
                    return;
                }

                // 根据选择的类型创建新的几何对象
                switch (selectedTag)
                {
                    // "None" clears the panel and stores null only when SetterFunc is set;
                    // otherwise nothing changes.
                    case "None":
                        if (SetterFunc != null)
                        {
                            contentPresenter.Content = null; // 清空内容面板
                            await SetterFunc(null);
                        }
                        break;

                    case "Box3d":
                        var boxControl = new Box3dControl();
                        // The sub-control's getter re-reads GetterFunc and casts, so it yields
                        // null if the owner's geometry later becomes another type.
                        boxControl.GetterFunc = () => GetterFunc?.Invoke() as Box3d;
                        boxControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = boxControl;

                        // An existing Box3d is kept; any other geometry is replaced by a default
                        // Box3d built from the arguments -50,-50,-50,50,50,50.
                        if (!(GetterFunc?.Invoke() is Box3d) && SetterFunc != null)
                        {
                            await SetterFunc(new Box3d(-50, -50, -50, 50, 50, 50));
                        }
                        // Called after SetterFunc completes, so the sub-control reads the new
                        // default geometry rather than the previous one.
                        boxControl.UpdateUI();
                        break;

                    case "Cylindroid":
                        var cylindroidControl = new CylindroidControl();
                        cylindroidControl.GetterFunc = () => GetterFunc?.Invoke() as Cylindroid;
                        cylindroidControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = cylindroidControl;

                        // A non-Cylindroid geometry is replaced by a default Cylindroid built from
                        // the three PairZr values below.
                        if (!(GetterFunc?.Invoke() is Cylindroid) && SetterFunc != null)
                        {
                            // 创建默认的圆柱体对象
                            PairZr[] bounds = new PairZr[]
                            {
                                new PairZr(0, 20),
                                new PairZr(30, 20),
                                new PairZr(60, 10)
                            };
                            await SetterFunc(new Cylindroid(bounds));
                        }
                        cylindroidControl.UpdateUI();
                        break;

                    case "ExtendedCylinder":
                        var extendedCylinderControl = new ExtendedCylinderControl();
                        extendedCylinderControl.GetterFunc = () => GetterFunc?.Invoke() as ExtendedCylinder;
                        extendedCylinderControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = extendedCylinderControl;

                        // A non-ExtendedCylinder geometry is replaced by a default built from 100
                        // and a function returning PairZr(0, 20).
                        if (!(GetterFunc?.Invoke() is ExtendedCylinder) && SetterFunc != null)
                        {
                            // 创建默认的扩展圆柱体对象
                            var extendedBounds = new Func<PairZr>(() => new PairZr(0, 20));
                            await SetterFunc(new ExtendedCylinder(100, extendedBounds));
                        }
                        extendedCylinderControl.UpdateUI();
                        break;

                    case "StlFile":
                        var fileControl = new StlFileControl();
                        fileControl.GetterFunc = () => GetterFunc?.Invoke() as StlFile;
                        fileControl.UpdateByContentFunc = UpdateByContentFunc;
                        // BaseDirectory is copied once here, so later changes to the panel's
                        // BaseDirectory do not reach this sub-control.
                        fileControl.BaseDirectory = BaseDirectory;
                        contentPresenter.Content = fileControl;

                        // A non-StlFile geometry is replaced by an StlFile built with its
                        // parameterless constructor.
                        if (!(GetterFunc?.Invoke() is StlFile) && SetterFunc != null)
                        {
                            await SetterFunc(new StlFile());
                        }
                        fileControl.UpdateUI();
                        break;

                    case "Combination":
                        // Unlike the cases above, nothing happens when the geometry is already a
                        // combination. Otherwise the previous geometry is discarded for an empty
                        // GeomCombination rather than wrapped, unlike the conversion menu.
                        if (!(GetterFunc?.Invoke() is GeomCombination))
                        {
                            var combinationControl = new GeomCombinationControl();

                            GeomCombination geomCombination = new GeomCombination();

                            combinationControl.GetterFunc = () => GetterFunc?.Invoke() as GeomCombination;
                            combinationControl.UpdateByContentFunc = UpdateByContentFunc;
                            contentPresenter.Content = combinationControl;

                            if (SetterFunc != null)
                            {
                                await SetterFunc(geomCombination);
                            }
                            combinationControl.UpdateUI();
                        }
                        break;

                    case "Transformation":
                        // Same rule as Combination: an existing TransformationGeom is left alone,
                        // and any other geometry is replaced by a new, empty TransformationGeom.
                        if (!(GetterFunc?.Invoke() is TransformationGeom))
                        {
                            var transformControl = new TransformationGeomControl();

                            TransformationGeom transformationGeom = new TransformationGeom();

                            transformControl.GetterFunc = () => GetterFunc?.Invoke() as TransformationGeom;
                            transformControl.UpdateByContentFunc = UpdateByContentFunc;
                            contentPresenter.Content = transformControl;

                            if (SetterFunc != null)
                            {
                                await SetterFunc(transformationGeom);
                            }
                            transformControl.UpdateUI();
                        }
                        break;
                }
                // Refreshes the menu headers because the geometry type may have changed.
                UpdateConversionButton();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 获取几何对象类型名称
        /// </summary>
        private string GetGeometryTypeName(IStlSource geometry)
        {
            // The returned strings must equal the combo box item Tags, because UpdateUI and the
            // selection handler compare against them; an unrecognised type maps to "None".
            if (geometry == null)
            {
                return "None";
            }
            else if (geometry is Box3d)
            {
                return "Box3d";
            }
            else if (geometry is Cylindroid)
            {
                return "Cylindroid";
            }
            else if (geometry is ExtendedCylinder)
            {
                return "ExtendedCylinder";
            }
            else if (geometry is StlFile)
            {
                return "StlFile";
            }
            else if (geometry is GeomCombination)
            {
                return "Combination";
            }
            else if (geometry is TransformationGeom)
            {
                return "Transformation";
            }
            else
            {
                return "None";
            }
        }

        /// <summary>
        /// 变换转换按钮点击事件
        /// </summary>
        private async void BtnTransformationConversion_Click(object sender, RoutedEventArgs e)
        {
            // With no geometry (or no getter) there is nothing to wrap, so the handler shows a
            // localized notice and stops.
            if (GetterFunc?.Invoke() == null)
            {
                MessageBox.Show(GetResource("GeometryManagement_SelectGeometryFirst"),
                               GetResource("GeometryManagement_Information"),
                               MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {

                // A geometry that is already a TransformationGeom is unwrapped: its inner Geom is
                // cast to IStlSource and stored. A failed cast throws, which the catch logs.
                var currentGeometry = GetterFunc?.Invoke();
                // 如果已经是变换几何，执行撤销操作
                if (currentGeometry is TransformationGeom transformation)
                {
                    if (SetterFunc != null)
                    {
                        // 提取原始几何
                        await SetterFunc((IStlSource)transformation.Geom);
                    }

                    // 更新内容面板
                    await UpdateContentPanel();

                    // 更新主UI
                    await UpdateUI();
                    return;
                }


                // 创建变换控件
                var transformControl = new TransformationGeomControl();

                // The current geometry becomes the wrapped Geom of a new TransformationGeom, so a
                // second click unwraps it back to the same object.
                var geom = GetterFunc?.Invoke();
                var geomTransform = new TransformationGeom() { Geom = (IGetStl)geom };
                transformControl.GetterFunc = () => GetterFunc?.Invoke() as TransformationGeom;
                transformControl.UpdateByContentFunc = UpdateByContentFunc;
                // 显示在内容区域
                contentPresenter.Content = transformControl;
                if (SetterFunc != null)
                {
                    await SetterFunc(geomTransform);
                }


                // 更新UI
                transformControl.UpdateUI();

                // 更新主UI
                await UpdateUI();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 组合转换按钮点击事件
        /// </summary>
        private async void BtnCombinationConversion_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as the transformation handler; it also ensures GetterFunc is non-null for
            // the unguarded Invoke below.
            if (GetterFunc?.Invoke() == null)
            {
                MessageBox.Show(GetResource("GeometryManagement_SelectGeometryFirst"),
                               GetResource("GeometryManagement_Information"),
                               MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {

                // 如果已经是组合几何，执行撤销操作
                var currentGeometry = GetterFunc?.Invoke();
                // Only a single-element combination is unwrapped. A combination with two or more
                // sources falls through and is nested as the sole source of a new combination,
                // e.g. [A, B] becomes [[A, B]].
                if (currentGeometry is GeomCombination combination && combination.StlSources.Count == 1)
                {
                    if (SetterFunc != null)
                    {
                        // 尝试从组合中提取单个几何体
                        await SetterFunc(combination.StlSources[0]);
                    }

                    // 更新内容面板
                    await UpdateContentPanel();

                    // 更新主UI
                    await UpdateUI();
                    return;
                }


                // 创建组合控件
                var combinationControl = new GeomCombinationControl();
                var geomCombination = new GeomCombination();
                // The current geometry becomes the only source, which satisfies the Count == 1
                // check, so a second click unwraps it.
                geomCombination.StlSources.Add(GetterFunc.Invoke());
                combinationControl.GetterFunc = () => GetterFunc?.Invoke() as GeomCombination;
                combinationControl.UpdateByContentFunc = UpdateByContentFunc;
                // 显示在内容区域
                contentPresenter.Content = combinationControl;


                if (SetterFunc != null)
                {
                    await SetterFunc(geomCombination);
                }

                // 更新UI
                combinationControl.UpdateUI();

                // 更新主UI
                await UpdateUI();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 更新内容面板
        /// </summary>
        private Task UpdateContentPanel()
        {
            // Runs synchronously and always returns a completed Task; exceptions are logged rather
            // than propagated.
            try
            {
                // 当对象为null时，清空内容面板
                if (GetterFunc() == null)
                {
                    contentPresenter.Content = null;
                    // Index 0 must be the "None" item; changing the selection raises the selection
                    // handler, which stores null through SetterFunc when SetterFunc is set.
                    geometryTypeComboBox.SelectedIndex = 0; // 设为None
                    return Task.CompletedTask;
                }

                // 根据对象类型显示相应的控件
                switch (GetterFunc())
                {
                    // Unlike the selection handler, these getters capture the specific instance,
                    // so the sub-control keeps showing that object even after the owner replaces
                    // it.
                    case Box3d box:
                        var boxControl = new Box3dControl();
                        boxControl.GetterFunc = () => box;
                        boxControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = boxControl;
                        // The fixed indices 1 to 6 must follow the combo box item order, and that
                        // order must agree with the tags from GetGeometryTypeName.
                        geometryTypeComboBox.SelectedIndex = 1; // Box3d索引为1
                        boxControl.UpdateUI();
                        break;

                    case Cylindroid cylindroid:
                        var cylindroidControl = new CylindroidControl();
                        cylindroidControl.GetterFunc = () => cylindroid;
                        cylindroidControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = cylindroidControl;
                        geometryTypeComboBox.SelectedIndex = 2; // Cylindroid索引为2
                        cylindroidControl.UpdateUI();
                        break;

                    case ExtendedCylinder extendedCylinder:
                        var extendedCylinderControl = new ExtendedCylinderControl();
                        extendedCylinderControl.GetterFunc = () => extendedCylinder;
                        extendedCylinderControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = extendedCylinderControl;
                        geometryTypeComboBox.SelectedIndex = 3; // ExtendedCylinder索引为3
                        extendedCylinderControl.UpdateUI();
                        break;

                    case StlFile stlFile:
                        var fileControl = new StlFileControl();
                        fileControl.GetterFunc = () => stlFile;
                        fileControl.UpdateByContentFunc = UpdateByContentFunc;
                        fileControl.BaseDirectory = BaseDirectory;
                        contentPresenter.Content = fileControl;
                        geometryTypeComboBox.SelectedIndex = 4; // StlFile索引为4
                        fileControl.UpdateUI();
                        break;

                    case GeomCombination combination:
                        var combinationControl = new GeomCombinationControl();
                        combinationControl.GetterFunc = () => combination;
                        combinationControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = combinationControl;
                        // Index 5 is the Combination item.
                        geometryTypeComboBox.SelectedIndex = 5;
                        combinationControl.UpdateUI();
                        break;
                    case TransformationGeom transformationGeom:
                        var transformControl = new TransformationGeomControl();
                        transformControl.GetterFunc = () => transformationGeom;
                        transformControl.UpdateByContentFunc = UpdateByContentFunc;
                        contentPresenter.Content = transformControl;
                        // Index 6 is the Transformation item.
                        geometryTypeComboBox.SelectedIndex = 6;
                        transformControl.UpdateUI();
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            // An unmatched geometry type leaves the previous sub-control and selection in place.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 更新转换按钮状态文本和可用性
        /// </summary>
        private void UpdateConversionButton()
        {
            // Returns until the XAML elements exist, which is why OnApplyTemplate calls this
            // again.
            if (btnConversion == null || transformMenuItem == null || combineMenuItem == null)
            {
                return;
            }

            // 如果当前对象为空，禁用转换按钮
            bool hasGeometry = GetterFunc?.Invoke() != null;
            // Without geometry the whole conversion menu is disabled, matching the handlers' own
            // null guard.
            btnConversion.IsEnabled = hasGeometry;

            // 如果当前对象是变换几何，显示为撤销文本
            var currentGeometry = GetterFunc?.Invoke();
            // The header switches to the extract wording exactly when the click handler would
            // unwrap instead of wrap.
            if (currentGeometry is TransformationGeom)
            {
                transformMenuItem.Header = GetResource("GeometryManagement_ExtractFromTransformation");
            }
            else
            {
                transformMenuItem.Header = GetResource("GeometryManagement_ConvertToTransformation");
            }

            // 如果当前对象是只含单个几何的组合，显示为撤销文本
            var geometry = GetterFunc?.Invoke();
            // Uses the same single-element condition as BtnCombinationConversion_Click, so the
            // header and the action always agree.
            if (geometry is GeomCombination combination && combination.StlSources.Count == 1)
            {
                combineMenuItem.Header = GetResource("GeometryManagement_ExtractFromCombination");
            }
            else
            {
                combineMenuItem.Header = GetResource("GeometryManagement_ConvertToCombination");
            }
        }
    }
}
