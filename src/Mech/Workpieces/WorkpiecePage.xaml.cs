/*
 * Hosts the workpiece editor page. It binds the project's current workpiece to the geometry,
 * transformer, material, cutting-parameter and resolution editors, and to a 3D canvas drawn by a
 * WorkpieceEditorDisplayee. The editors read and write through lambdas that look up
 * LocalProjectService.Workpiece at call time, so swapping the workpiece through the management
 * button only needs the UpdateUI calls that follow it. Geometry edits clear the displayee's caches
 * and may hand an isometric view reset to a LooseRunner, while radio buttons and check boxes push
 * rendering modes and flags into the displayee. Most initial control states are set before their
 * change handlers are attached, so start-up does not write back into the workpiece, and handler
 * exceptions are logged rather than rethrown.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.DataTypes;
using Hi.Common.InvokeUtils;
using Hi.Common.Logging;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.CuttingTools;
using Hi.HiNcKits;
using Hi.Kernels.ForceUtils;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.Mech.Topo;
using Hi.MillingForces.Fittings;
using Hi.Motion.MotionUtilities;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.Physics;
using Hi.WpfPlus;
using Hi.WpfPlus.Disp;
using HiNC_2025_win_desktop.Geom;
using HiNC_2025_win_desktop.Mech.Topo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using UserControl = System.Windows.Controls.UserControl;

namespace HiNC_2025_win_desktop.Mech.Workpieces;

/// <summary>
/// 工件管理页面
/// </summary>
public partial class WorkpiecePage : UserControl,IDisposable
{
    /// <summary>
    /// Resolved from the application's service provider during field initialization, so it exists
    /// before the constructor body runs and can be handed to the LooseRunner and to every progress
    /// reporter created here.
    /// </summary>
    private readonly ILogger<WorkpiecePage> _logger = App.ServiceProvider.GetRequiredService<ILogger<WorkpiecePage>>();
    /// <summary>
    /// Receives the deferred isometric view resets after geometry changes, and is disposed in
    /// Dispose(bool).
    /// </summary>
    private readonly LooseRunner _looseRunner;
    /// <summary>
    /// Created in InitializeComponents and stays null if that method throws before reaching it,
    /// which is why the rendering-mode and display-option updaters test it before use.
    /// </summary>
    private WorkpieceEditorDisplayee? _displayee;
    /// <summary>
    /// Guards Dispose(bool) so the runner is disposed at most once across repeated Dispose calls
    /// and the finalizer.
    /// </summary>
    private bool _disposed = false;
    /// <summary>
    /// Display settings taken from the user's config and handed to the displayee as its Config.
    /// </summary>
    private readonly WorkpieceEditorDisplayeeConfig _config;

    /// <summary>
    /// 项目服务，用于管理项目数据和状态
    /// </summary>
    public LocalProjectService LocalProjectService { get; }

    /// <summary>
    /// Both properties read through the service on every access, so they follow whatever project
    /// and workpiece the service currently holds and are null when it has none.
    /// </summary>
    public MachiningProject? MachiningProject => LocalProjectService?.MachiningProject;
    private Workpiece? Workpiece => LocalProjectService?.Workpiece;

    /// <summary>
    /// 用户服务
    /// </summary>
    private UserService UserService { get; }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="projectService">本地项目数据服务实例</param>
    /// <param name="appService">应用数据服务实例</param>
    public WorkpiecePage(LocalProjectService projectService,UserService appService)
    {
        // The XAML-named controls must exist before InitializeComponents wires them.
        InitializeComponent();
        _looseRunner = new LooseRunner(_logger);
        LocalProjectService = projectService;
        UserService = appService;
        // Services are assigned before InitializeComponents because its getters and the displayee
        // read LocalProjectService.
        _config = appService.UserConfig.EquipmentWorkpieceSetupDisplayeeConfig;

        try
        {
            // A failure part way through leaves the remaining controls unwired; it is only logged,
            // so the page is still constructed.
            InitializeComponents();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 初始化组件
    /// </summary>
    private void InitializeComponents()
    {
        // The management button reads and replaces the whole workpiece; the setter ignores values
        // that are not a Workpiece, and any value that arrives while no project is loaded.
        ObjectManagementButton.TargetObjectGetter = () => Workpiece;
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is Workpiece workpiece && MachiningProject is not null)
            {
                LocalProjectService.Workpiece = workpiece;
                // The editors' getters resolve Workpiece lazily, so after the swap each one only
                // needs UpdateUI to show the new workpiece's data.
                RawGeometryManagementControl.UpdateUI();
                RawRuntimeGeometryControl.UpdateUI();
                TargetGeometryManagementControl.UpdateUI();
                GeomToFixtureTransformerControl.UpdateUI();
                GeomToProgramZeroTransformerControl.UpdateUI();
                UpdateWorkpieceMaterialUI();
                UpdateCuttingParameterUI();
            }
        };
        // Read once here, so it is null for the page's lifetime when no project was loaded at
        // construction.
        ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
        ObjectManagementButton.FileExtension = ".Workpiece";
        ObjectManagementButton.FileDescription = "Workpiece Files (*.Workpiece)|*.Workpiece|All Files (*.*)|*.*";
        ObjectManagementButton.LoadType = typeof(Workpiece);
        ObjectManagementButton.EditorPanel = ManagementTabsPanel;
        ObjectManagementButton.RelFile = nameof(Workpiece) + ".xml";
        ObjectManagementButton.LoadResources = [];
        ObjectManagementButton.SetFileDelegate = null;

        // Equipment and workpiece service are supplied as getters so the displayee sees the
        // service's current objects rather than ones captured now; its progress goes to this
        // page's logger.
        _displayee = new WorkpieceEditorDisplayee(ActionProgress<object>.FromLogger(_logger))
        {
            MachiningEquipmentGetter = () => LocalProjectService.MachiningEquipment,
            WorkpieceServiceGetter = () => LocalProjectService.WorkpieceService,
            Config = _config
        };
        RenderCanvas.DispEngine.Displayee = _displayee;

        RenderCanvas.DispEngine.SetViewToIsometricView();

        // Must follow the displayee's creation, because it reads the displayee's rendering modes
        // and attaches handlers that write to it.
        InitializeDisplayOptions();

        // 初始化各管理面板
        RawGeometryManagementControl.GetterFunc = () => Workpiece?.InitGeom as IStlSource;
        // Storing new raw geometry always clears the displayee's raw cache so the canvas rebuilds
        // the shape. The camera is reset to isometric only when a different object was set, so
        // re-setting the same instance keeps the current view.
        RawGeometryManagementControl.SetterFunc = async geometry =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    var old = Workpiece.InitGeom;
                    Workpiece.InitGeom = (IMakeXmlSource?)geometry;

                    _displayee?.ClearRawGeomCache();

                    if (!ReferenceEquals(old,geometry))
                    {
                        _looseRunner.TryRun(token =>
                        {
                            RenderCanvas.DispEngine.SetViewToIsometricView();
                        });
                    }
                }
                // The body completes synchronously; the await only satisfies the async delegate
                // form.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"{Message}",ex.Message);
            }
        };
        // Used when the current geometry's content changed in place: only the cached raw shape is
        // dropped, and the view is left as it is.
        RawGeometryManagementControl.UpdateByContentFunc = async () =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    _displayee?.ClearRawGeomCache();
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"{Message}",ex.Message);
            }
        };

        // The runtime editor works on InitGeom only when it is a CubeTreeFile, and gets null
        // otherwise.
        RawRuntimeGeometryControl.GetterFunc = () => Workpiece?.InitGeom as CubeTreeFile;
        // Unlike the common-geometry content update, a runtime content change also resets the
        // camera to isometric.
        RawRuntimeGeometryControl.UpdateByContentFunc = async () =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    _displayee?.ClearRawGeomCache();
                    _looseRunner.TryRun(token =>
                    {
                        RenderCanvas.DispEngine.SetViewToIsometricView();
                    });
                }
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"{Message}",ex.Message);
            }
        };
        RawRuntimeGeometryControl.BaseDirectory = MachiningProject?.BaseDirectory;
        RawGeometryManagementControl.BaseDirectory = MachiningProject?.BaseDirectory;

        // Starts the combo box on the source that matches the stored InitGeom type: a CubeTreeFile
        // selects RuntimeGeometry, and anything else, including null, selects CommonGeometry.
        // Items are found by their Tag string; if no item carries the tag, selection and enabled
        // states stay as the XAML set them.
        if (Workpiece?.InitGeom is CubeTreeFile)
        {
            var runtimeGeometryItem = GeometrySourceComboBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag?.ToString() == "RuntimeGeometry");

            if (runtimeGeometryItem != null)
            {
                GeometrySourceComboBox.SelectedItem = runtimeGeometryItem;

                RawGeometryManagementControl.IsEnabled = false;
                RawRuntimeGeometryControl.IsEnabled = true;

                // Runtime geometry does not offer Edge rendering, so Edge is swapped for Solid in
                // both the displayee and the radio button before the Edge button is disabled. The
                // radio handlers are already attached, so checking Solid here applies the same
                // mode a second time through UpdateRawShapeRenderingMode.
                if (_displayee.RawGeomRenderingMode == Solid.RenderingModeEnum.Edge)
                {
                    UpdateRawShapeRenderingMode(Solid.RenderingModeEnum.Solid);
                    RawShapeSolidRadioButton.IsChecked = true;
                }
                RawShapeEdgeRadioButton.IsEnabled = false;

                RawRuntimeGeometryControl.UpdateUI();
            }
        }
        else
        {
            var commonGeometryItem = GeometrySourceComboBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag?.ToString() == "CommonGeometry");

            if (commonGeometryItem != null)
            {
                GeometrySourceComboBox.SelectedItem = commonGeometryItem;

                RawGeometryManagementControl.IsEnabled = true;
                RawRuntimeGeometryControl.IsEnabled = false;

                RawShapeEdgeRadioButton.IsEnabled = true;

                RawGeometryManagementControl.UpdateUI();
            }
        }

        // Subscribed only after the initial selection above, so the start-up selection does not
        // run the handler, which would replace a non-CubeTreeFile InitGeom with an empty one.
        GeometrySourceComboBox.SelectionChanged += GeometrySourceComboBox_SelectionChanged;

        // The target editor sees IdealGeom only when it implements IStlSource.
        TargetGeometryManagementControl.GetterFunc = () => Workpiece?.IdealGeom as IStlSource;
        // Mirrors the raw setter: the ideal-geometry cache is always cleared, and the view is
        // reset only when a different object is stored.
        TargetGeometryManagementControl.SetterFunc = async geometry =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    var old = Workpiece.IdealGeom;
                    Workpiece.IdealGeom = (IGetStl)geometry;

                    _displayee?.ClearIdealGeomCache();

                    if (!ReferenceEquals(old, geometry))
                    {
                        _looseRunner.TryRun(token =>
                        {
                            RenderCanvas.DispEngine.SetViewToIsometricView();
                        });
                    }
                }
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"{Message}",ex.Message);
            }
        };
        // An in-place content change only drops the cached ideal shape; the camera stays put.
        TargetGeometryManagementControl.UpdateByContentFunc = async () =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    _displayee?.ClearIdealGeomCache();
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"{Message}",ex.Message);
            }
        };
        TargetGeometryManagementControl.BaseDirectory = MachiningProject?.BaseDirectory;
        TargetGeometryManagementControl.UpdateUI();

        // The two transformer editors read and write the workpiece's fixture-buckle and
        // program-zero transformers directly; with no workpiece the getter yields null and the
        // setter does nothing.
        GeomToFixtureTransformerControl.GetTransformerFunc = () => Workpiece?.WorkpieceGeomToFixtureBuckleTransformer;
        GeomToFixtureTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    Workpiece.WorkpieceGeomToFixtureBuckleTransformer = transformer;
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        // The editor has already written the typed value into the workpiece's own transformer,
        // which the canvas reads through the displayee; the update only has to be accepted.
        GeomToFixtureTransformerControl.UpdateByTransformerFunc = () => Task.CompletedTask;
        GeomToFixtureTransformerControl.UpdateUI();

        GeomToProgramZeroTransformerControl.GetTransformerFunc = () => Workpiece?.WorkpieceGeomToProgramZeroTransformer;
        GeomToProgramZeroTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                if (Workpiece is not null)
                {
                    Workpiece.WorkpieceGeomToProgramZeroTransformer = transformer;
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        // Accepted without extra work, as with the fixture transformer above.
        GeomToProgramZeroTransformerControl.UpdateByTransformerFunc = () => Task.CompletedTask;
        GeomToProgramZeroTransformerControl.UpdateUI();

        // 设置视图下拉菜单的显示引擎
        ViewDropdown.DispEngine = RenderCanvas.DispEngine;

        // Shown only when physics is enabled for the user; the material and cutting-parameter
        // fields below are filled either way.
        MaterialTab.Visibility = UserService.EnablePhysics ? Visibility.Visible : Visibility.Collapsed;

        // 初始化工件材料和参数加载
        UpdateWorkpieceMaterialUI();
        UpdateCuttingParameterUI();

        // 设置初始分辨率下拉框值
        InitialResolutionComboBox.SelectionChanged += OnInitialResolutionChanged;
        // Items are matched by parsing each item's text and comparing it exactly, e.g. an
        // InitResolution of 0.5 selects the item whose content parses to 0.5. A value with no
        // matching item, or a null InitResolution, leaves the combo box as it was.
        if (Workpiece?.InitResolution is double resolution)
        {
            var item = InitialResolutionComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => double.Parse(i.Content.ToString()!) == resolution);
            if (item != null)
            {
                InitialResolutionComboBox.SelectedItem = item;
            }
        }
    }

    /// <summary>
    /// 初始化显示选项状态
    /// </summary>
    private void InitializeDisplayOptions()
    {
        // 根据 DisplayeeConfig 中的值初始化 RadioButton 状态
        switch (_displayee.RawGeomRenderingMode)
        {
            case Solid.RenderingModeEnum.Solid:
                RawShapeSolidRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Edge:
                RawShapeEdgeRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Hide:
                RawShapeHideRadioButton.IsChecked = true;
                break;
        }

        // 检查当前ComboBox选中项
        var selectedItem = GeometrySourceComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem != null)
        {
            var tag = selectedItem.Tag?.ToString();
            if (tag == "RuntimeGeometry")
            {
                // 运行时几何模式下，禁用Edge选项
                RawShapeEdgeRadioButton.IsEnabled = false;
            }
        }

        switch (_displayee.IdealGeomRenderingMode)
        {
            case Solid.RenderingModeEnum.Solid:
                TargetShapeSolidRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Edge:
                TargetShapeEdgeRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Hide:
                TargetShapeHideRadioButton.IsChecked = true;
                break;
        }

        switch (_displayee.FixtureRenderingMode)
        {
            case Solid.RenderingModeEnum.Solid:
                FixtureSolidRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Edge:
                FixtureEdgeRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Hide:
                FixtureHideRadioButton.IsChecked = true;
                break;
        }

        // The anchor and buckle flags live on Config, while ShowRuntimeGeom is a property of the
        // displayee itself; UpdateDisplayOption keeps the same split.
        ShowGeomAnchorCheckBox.IsChecked = _displayee.Config.ShowGeomAnchor;
        ShowProgramZeroAnchorCheckBox.IsChecked = _displayee.Config.ShowProgramZeroAnchor;
        ShowFixtureBuckleCheckBox.IsChecked = _displayee.Config.ShowFixtureBuckle;
        ShowRuntimeGeomCheckBox.IsChecked = _displayee.ShowRuntimeGeom;

        // 为 RadioButton 添加事件处理器
        RawShapeSolidRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(Solid.RenderingModeEnum.Solid);
        RawShapeEdgeRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(Solid.RenderingModeEnum.Edge);
        RawShapeHideRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(Solid.RenderingModeEnum.Hide);

        TargetShapeSolidRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(Solid.RenderingModeEnum.Solid);
        TargetShapeEdgeRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(Solid.RenderingModeEnum.Edge);
        TargetShapeHideRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(Solid.RenderingModeEnum.Hide);

        FixtureSolidRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(Solid.RenderingModeEnum.Solid);
        FixtureEdgeRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(Solid.RenderingModeEnum.Edge);
        FixtureHideRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(Solid.RenderingModeEnum.Hide);

        // Check boxes handle both Checked and Unchecked, writing true and false respectively.
        ShowGeomAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowGeomAnchor), true);
        ShowGeomAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowGeomAnchor), false);

        ShowProgramZeroAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowProgramZeroAnchor), true);
        ShowProgramZeroAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowProgramZeroAnchor), false);

        ShowFixtureBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowFixtureBuckle), true);
        ShowFixtureBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayeeConfig.ShowFixtureBuckle), false);

        // nameof on the displayee keeps this key equal to the ShowRuntimeGeom case in
        // UpdateDisplayOption.
        ShowRuntimeGeomCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayee.ShowRuntimeGeom), true);
        ShowRuntimeGeomCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(WorkpieceEditorDisplayee.ShowRuntimeGeom), false);
    }

    /// <summary>
    /// 更新原始模型的渲染模式
    /// </summary>
    private void UpdateRawShapeRenderingMode(Solid.RenderingModeEnum mode)
    {
        try
        {
            // Does nothing when the displayee was never created; an exception from the setter is
            // logged, not rethrown. The two methods below follow the same pattern for ideal
            // geometry and fixture.
            if (_displayee != null)
            {
                _displayee.RawGeomRenderingMode = mode;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 更新目标几何体的渲染模式
    /// </summary>
    private void UpdateTargetShapeRenderingMode(Solid.RenderingModeEnum mode)
    {
        try
        {
            if (_displayee != null)
            {
                _displayee.IdealGeomRenderingMode = mode;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 更新夹具的渲染模式
    /// </summary>
    private void UpdateFixtureRenderingMode(Solid.RenderingModeEnum mode)
    {
        try
        {
            if (_displayee != null)
            {
                _displayee.FixtureRenderingMode = mode;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 更新显示选项设置
    /// </summary>
    /// <param name="propertyName">属性名</param>
    /// <param name="value">属性值</param>
    private void UpdateDisplayOption(string propertyName,bool value)
    {
        try
        {
            if (_displayee != null)
            {
                // Dispatches on the property name; the cases use nameof so a renamed property
                // breaks the build instead of silently falling through. An unrecognized name
                // changes nothing.
                switch (propertyName)
                {
                    case nameof(WorkpieceEditorDisplayeeConfig.ShowGeomAnchor):
                        _displayee.Config.ShowGeomAnchor = value;
                        break;
                    case nameof(WorkpieceEditorDisplayeeConfig.ShowProgramZeroAnchor):
                        _displayee.Config.ShowProgramZeroAnchor = value;
                        break;
                    case nameof(WorkpieceEditorDisplayeeConfig.ShowFixtureBuckle):
                        _displayee.Config.ShowFixtureBuckle = value;
                        break;
                    case nameof(WorkpieceEditorDisplayee.ShowRuntimeGeom):
                        _displayee.ShowRuntimeGeom = value;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 浏览工件材料按钮点击事件
    /// </summary>
    private void BrowseWorkpieceMaterialButton_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // With no workpiece the click does nothing, and the dialog is not shown.
            if (Workpiece is null) return;

            // Opens in the project folder, or in the application folder when no project is loaded.
            // FindResource throws for a missing key, which the outer catch logs.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"{Application.Current.FindResource("Workpiece_Material")}|*.WorkpieceMaterial",
                Title = Application.Current.FindResource("Workpiece_Material_Select") as string,
                InitialDirectory = MachiningProject?.BaseDirectory ?? AppDomain.CurrentDomain.BaseDirectory
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {

                    var progress = ActionProgress<object>.FromLogger(_logger);

                    var absolutePath = openFileDialog.FileName;
                    var baseDir = MachiningProject?.BaseDirectory;
                    // The base directory is checked only after a file was chosen; without it the
                    // user gets an error box and nothing is loaded.
                    if (baseDir is null)
                    {
                        MessageBox.Show(Application.Current.FindResource("Error_NoBaseDirectory") as string,
                            Application.Current.FindResource("Error_Message") as string,
                            MessageBoxButton.OK,MessageBoxImage.Error);
                        return;
                    }
                    // A file inside the project is loaded relative to the base directory, and that
                    // relative path is stored, e.g. base folder P with file
                    // P\mat\a.WorkpieceMaterial stores mat\a.WorkpieceMaterial.
                    if (PathUtil.IsDescendant(absolutePath,baseDir))
                    {
                        var relativePath = PathUtil.GetRelativePath(baseDir,absolutePath);
                        Workpiece.WorkpieceMaterial = XFactory.GenByFile<WorkpieceMaterial>(
                            baseDir,
                            relativePath,
                            progress
                        );
                        Workpiece.WorkpieceMaterialFile = relativePath;
                    }
                    else
                    {
                        // A file outside the project is loaded by its absolute path with no base
                        // directory, while the stored path becomes Resource\WorkpieceMaterial plus
                        // its file name, e.g. a picked a.WorkpieceMaterial from any outside folder
                        // is recorded as Resource\WorkpieceMaterial\a.WorkpieceMaterial.
                        Workpiece.WorkpieceMaterial = XFactory.GenByFile<WorkpieceMaterial>(
                            null,
                            absolutePath,
                            progress
                        );
                        Workpiece.WorkpieceMaterialFile = Path.Combine("Resource","WorkpieceMaterial",
                            Path.GetFileName(absolutePath));
                    }

                    // Refreshed after both properties are set, so the text box shows the stored
                    // path and the note handler is attached for the new material.
                    UpdateWorkpieceMaterialUI();
                    _logger.LogInformation($"{Application.Current.FindResource("Workpiece_Material_Loaded")}: {Path.GetFileName(absolutePath)}");
                }
                catch (Exception ex)
                {
                    // Catches load failures; since the assignments follow GenByFile, a throwing
                    // load leaves the previous material and file path in place.
                    _logger.LogError(ex, "{Message}", ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 浏览切削参数按钮点击事件
    /// </summary>
    private void BrowseCuttingParameterButton_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // Same flow as the material browser, for .mp cutting-parameter files loaded as
            // ICuttingPara.
            if (Workpiece is null) return;

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"{Application.Current.FindResource("Workpiece_CuttingParameter")}|*.mp",
                Title = Application.Current.FindResource("Workpiece_CuttingParameter_Select") as string,
                InitialDirectory = MachiningProject?.BaseDirectory ?? AppDomain.CurrentDomain.BaseDirectory
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var progress = ActionProgress<object>.FromLogger(_logger);

                    var absolutePath = openFileDialog.FileName;
                    var baseDir = MachiningProject?.BaseDirectory;
                    if (baseDir is null)
                    {
                        MessageBox.Show(Application.Current.FindResource("Error_NoBaseDirectory") as string,
                            Application.Current.FindResource("Error_Message") as string,
                            MessageBoxButton.OK,MessageBoxImage.Error);
                        return;
                    }
                    // Same inside/outside split as for materials, but the outside case records
                    // Resource\CuttingParameter plus the file name.
                    if (PathUtil.IsDescendant(absolutePath,baseDir))
                    {
                        var relativePath = PathUtil.GetRelativePath(baseDir,absolutePath);
                        Workpiece.CuttingPara = XFactory.GenByFile<ICuttingPara>(
                            baseDir,
                            relativePath,
                            progress
                        );
                        Workpiece.CuttingParaFile = relativePath;
                    }
                    else
                    {
                        Workpiece.CuttingPara = XFactory.GenByFile<ICuttingPara>(
                            null,
                            absolutePath,
                            progress
                        );
                        Workpiece.CuttingParaFile = Path.Combine("Resource","CuttingParameter",
                            Path.GetFileName(absolutePath));
                    }

                    UpdateCuttingParameterUI();
                    _logger.LogInformation($"{Application.Current.FindResource("Workpiece_CuttingParameter_Loaded")}: {Path.GetFileName(absolutePath)}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{Message}", ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 浏览工件材料资源按钮点击事件
    /// </summary>
    private void BrowseWorkpieceMaterialResourceButton_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            if (Workpiece is null) return;

            // The dialog opens in the application's Resource\WorkpieceMaterial folder, which is
            // created first so that folder exists to open.
            var resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Resource","WorkpieceMaterial");
            Directory.CreateDirectory(resourcePath);

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"{Application.Current.FindResource("Workpiece_Material")}|*.WorkpieceMaterial",
                Title = Application.Current.FindResource("Workpiece_Material_Select") as string,
                InitialDirectory = resourcePath
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var progress = ActionProgress<object>.FromLogger(_logger);

                    var selectedFile = openFileDialog.FileName;
                    var baseDir = MachiningProject?.BaseDirectory;
                    if (baseDir is null)
                    {
                        MessageBox.Show(Application.Current.FindResource("Error_NoBaseDirectory") as string,
                            Application.Current.FindResource("Error_Message") as string,
                            MessageBoxButton.OK,MessageBoxImage.Error);
                        return;
                    }

                    // Only the file name of the selection is kept: the loader gets the project
                    // base directory and the relative path Resource\WorkpieceMaterial\<name>, the
                    // same pair that is stored, rather than the folder the dialog browsed.
                    var relativePath = Path.Combine("Resource","WorkpieceMaterial",Path.GetFileName(selectedFile));
                    Workpiece.WorkpieceMaterial = XFactory.GenByFile<WorkpieceMaterial>(
                        baseDir,
                        relativePath,
                        progress
                    );
                    Workpiece.WorkpieceMaterialFile = relativePath;

                    UpdateWorkpieceMaterialUI();
                    _logger.LogInformation($"{Application.Current.FindResource("Workpiece_Material_Loaded")}: {Path.GetFileName(selectedFile)}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{Message}", ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 浏览切削参数资源按钮点击事件
    /// </summary>
    private void BrowseCuttingParameterResourceButton_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            if (Workpiece is null) return;

            // Opens in the application's Resource\CuttingParameter folder, created first if
            // absent.
            var resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Resource","CuttingParameter");
            Directory.CreateDirectory(resourcePath);

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"{Application.Current.FindResource("Workpiece_CuttingParameter")}|*.mp",
                Title = Application.Current.FindResource("Workpiece_CuttingParameter_Select") as string,
                InitialDirectory = resourcePath
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var progress = ActionProgress<object>.FromLogger(_logger);

                    var selectedFile = openFileDialog.FileName;
                    var baseDir = MachiningProject?.BaseDirectory;
                    if (baseDir is null)
                    {
                        MessageBox.Show(Application.Current.FindResource("Error_NoBaseDirectory") as string,
                            Application.Current.FindResource("Error_Message") as string,
                            MessageBoxButton.OK,MessageBoxImage.Error);
                        return;
                    }
                    // As with materials, only the chosen file name is used, paired with the
                    // project base directory under Resource\CuttingParameter.
                    var relativePath = Path.Combine("Resource","CuttingParameter",Path.GetFileName(selectedFile));
                    Workpiece.CuttingPara = XFactory.GenByFile<ICuttingPara>(
                        baseDir,
                        relativePath,
                        progress);
                    Workpiece.CuttingParaFile = relativePath;

                    UpdateCuttingParameterUI();
                    _logger.LogInformation($"{Application.Current.FindResource("Workpiece_CuttingParameter_Loaded")}: {Path.GetFileName(selectedFile)}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{Message}", ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"{Message}",ex.Message);
        }
    }

    /// <summary>
    /// 更新工件材料UI显示
    /// </summary>
    private void UpdateWorkpieceMaterialUI()
    {
        // With a material, the boxes show its stored file path, name and note; without one they
        // are blanked.
        if (Workpiece?.WorkpieceMaterial != null)
        {
            WorkpieceMaterialTextBox.Text = Workpiece.WorkpieceMaterialFile;
            WorkpieceMaterialNameTextBox.Text = Workpiece.WorkpieceMaterial.Name;
            WorkpieceMaterialNoteTextBox.Text = Workpiece.WorkpieceMaterial.Note;
            // Removing before adding keeps exactly one subscription however often this runs. From
            // the second call on, the handler is already attached when the note text is set above,
            // so it writes that same note back. When the material is null, clearing the box also
            // fires it, but it finds no material and writes nothing.
            WorkpieceMaterialNoteTextBox.TextChanged -= OnWorkpieceMaterialNoteChanged;
            WorkpieceMaterialNoteTextBox.TextChanged += OnWorkpieceMaterialNoteChanged;
        }
        else
        {
            WorkpieceMaterialTextBox.Text = string.Empty;
            WorkpieceMaterialNameTextBox.Text = string.Empty;
            WorkpieceMaterialNoteTextBox.Text = string.Empty;
        }
    }

    /// <summary>
    /// 更新切削参数UI显示
    /// </summary>
    private void UpdateCuttingParameterUI()
    {
        if (Workpiece?.CuttingPara != null)
        {
            CuttingParameterTextBox.Text = Workpiece.CuttingParaFile;
            // Name and note are shown only for parameters implementing INameNote; for others only
            // the file box is updated here.
            if (Workpiece.CuttingPara is INameNote namedParam)
            {
                CuttingParameterNameTextBox.Text = namedParam.Name;
                CuttingParameterNoteTextBox.Text = namedParam.Note;
                // Same remove-then-add pattern as for the material note, keeping a single
                // subscription.
                CuttingParameterNoteTextBox.TextChanged -= OnCuttingParameterNoteChanged;
                CuttingParameterNoteTextBox.TextChanged += OnCuttingParameterNoteChanged;
            }
        }
        else
        {
            CuttingParameterTextBox.Text = string.Empty;
            CuttingParameterNameTextBox.Text = string.Empty;
            CuttingParameterNoteTextBox.Text = string.Empty;
        }
    }

    /// <summary>
    /// 工件材料备注文本变更事件
    /// </summary>
    private void OnWorkpieceMaterialNoteChanged(object sender,TextChangedEventArgs e)
    {
        // Each text change is copied into the in-memory material's Note; no file is written here.
        if (Workpiece?.WorkpieceMaterial != null)
        {
            Workpiece.WorkpieceMaterial.Note = WorkpieceMaterialNoteTextBox.Text;
        }
    }

    /// <summary>
    /// 切削参数备注文本变更事件
    /// </summary>
    private void OnCuttingParameterNoteChanged(object sender,TextChangedEventArgs e)
    {
        if (Workpiece?.CuttingPara != null)
        {
            // Only INameNote parameters carry a note; for others the edit is not stored.
            if (Workpiece.CuttingPara is INameNote namedParam)
            {
                namedParam.Note = CuttingParameterNoteTextBox.Text;
            }
        }
    }

    /// <summary>
    /// 初始分辨率下拉框选择变更事件
    /// </summary>
    private void OnInitialResolutionChanged(object sender,SelectionChangedEventArgs e)
    {
        try
        {
            // Only items whose text parses as a number change the resolution; a non-numeric item
            // or a cleared selection is ignored.
            if (InitialResolutionComboBox.SelectedItem is ComboBoxItem item &&
                double.TryParse(item.Content.ToString(),out double resolution))
            {
                if (Workpiece is null) return;

                // The stored value is replaced through the SelfInvoke helper and is not validated
                // here.
                Workpiece.SelfInvoke(w => w.InitResolution = resolution);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 几何体选择下拉框选择变更事件
    /// </summary>
    private void GeometrySourceComboBox_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        try
        {
            // Tags other than the two known ones change nothing.
            if (GeometrySourceComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var tag = selectedItem.Tag?.ToString();

                // Switching to common geometry enables Edge rendering again but leaves InitGeom
                // unchanged, so a CubeTreeFile set earlier remains, and the common editor sees it
                // only through its IStlSource cast.
                if (tag == "CommonGeometry")
                {
                    RawGeometryManagementControl.IsEnabled = true;
                    RawRuntimeGeometryControl.IsEnabled = false;

                    RawShapeEdgeRadioButton.IsEnabled = true;

                    RawGeometryManagementControl.UpdateUI();
                }
                else if (tag == "RuntimeGeometry")
                {
                    RawGeometryManagementControl.IsEnabled = false;
                    RawRuntimeGeometryControl.IsEnabled = true;

                    // Same Edge-to-Solid swap as at start-up, since runtime geometry does not
                    // offer Edge.
                    if (_displayee.RawGeomRenderingMode == Solid.RenderingModeEnum.Edge)
                    {
                        UpdateRawShapeRenderingMode(Solid.RenderingModeEnum.Solid);
                        RawShapeSolidRadioButton.IsChecked = true;
                    }
                    RawShapeEdgeRadioButton.IsEnabled = false;

                    // Entering runtime mode replaces any other raw geometry with a new, empty
                    // CubeTreeFile. The previous InitGeom is discarded and is not restored by
                    // switching back.
                    if (Workpiece is not null && Workpiece.InitGeom is not CubeTreeFile)
                    {
                        Workpiece.InitGeom = new CubeTreeFile();
                    }

                    RawRuntimeGeometryControl.UpdateUI();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    #region IDisposable
    /// <summary>
    /// Explicit disposal releases the runner and suppresses finalization, because nothing is left
    /// for the finalizer to do.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Managed cleanup runs only on the Dispose() path; the finalizer passes false and only marks
    /// the page disposed, because the runner may already have been finalized by then. The _disposed
    /// flag makes repeated calls no-ops.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _looseRunner.Dispose();
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Fallback when Dispose is never called; it skips managed resources.
    /// </summary>
    ~WorkpiecePage()
    {
        Dispose(false);
    }
    #endregion
}
