/*
 * Hosts a fixture editor that wires a render canvas, display options, a geometry picker, two
 * transformer editors and an object-management button to the fixture held by the shared
 * LocalProjectService. The fixture is read from the service on each access, so the getters and the
 * displayee follow a newly loaded fixture without rewiring. The constructor stores the service,
 * config and runner before InitializeComponents runs. That method creates the displayee before
 * InitializeDisplayOptions reads its flags. Errors during setup and in editor callbacks are logged
 * rather than rethrown, and disposal releases the LooseRunner.
 */
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using Hi.Common;
using Hi.Disp;
using Microsoft.Extensions.Logging;
using HiNC_2025_win_desktop.Disp;
using HiNC_2025_win_desktop.Common;
using HiNC_2025_win_desktop.Geom;
using HiNC_2025_win_desktop.Mech.Topo;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
namespace HiNC_2025_win_desktop.Mech.Fixtures;
public partial class FixturePage : UserControl, IDisposable
{
    private LocalProjectService MachiningProjectService { get; }
    /// <summary>
    /// The project can still be null when the service holds none, so the code below uses ?. on it.
    /// </summary>
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject!;
    /// <summary>
    /// This is a live read of the service's current fixture, so every getter lambda below sees a
    /// replacement without being reassigned.
    /// </summary>
    private Fixture Fixture => MachiningProjectService.Fixture!;
    
    /// <summary>
    /// Field initializers run before the constructor body, so the logger exists when _looseRunner
    /// is built from it.
    /// </summary>
    private readonly ILogger<FixturePage> _logger = App.ServiceProvider.GetRequiredService<ILogger<FixturePage>>();
    private readonly LooseRunner _looseRunner;
    /// <summary>
    /// This stays null until InitializeComponents assigns it, which is why the update handlers
    /// check it for null.
    /// </summary>
    private FixtureEditorDisplayee _displayee = null!;
    private bool _disposed = false;
    private readonly FixtureEditorDisplayeeConfig _config;
    
    public FixturePage(LocalProjectService projectService, UserService appService)
    {
        InitializeComponent();
        
        // The runner is created before InitializeComponents because the geometry setter captures
        // it.
        _looseRunner = new LooseRunner(_logger);
        
        MachiningProjectService = projectService;
        _config = appService.UserConfig.FixtureSetupDisplayeeConfig;

        try
        {
            // A failure here is logged and swallowed. The page still shows, with only the wiring
            // that completed before the exception.
            InitializeComponents();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }

    }

    /// <summary>
    /// 初始化控件和对象管理按钮
    /// </summary>
    private void InitializeComponents()
    {
        // 初始化对象管理按钮
        ObjectManagementButton.TargetObjectGetter = () => Fixture;
        // Only a Fixture is accepted, and only while the service has machining equipment;
        // otherwise the loaded object is silently ignored. After storing it, the three editors
        // refresh so their getters return the new fixture.
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is Fixture fixture)
            {
                if (MachiningProjectService?.MachiningEquipment is not null)
                {
                    MachiningProjectService.Fixture = fixture;

                    GeometryManagementControl.UpdateUI();
                    GeomToWorkpieceTransformerControl.UpdateUI();
                    GeomToTableTransformerControl.UpdateUI();
                }
            }
        };

        // This is null when no project is loaded.
        ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
        ObjectManagementButton.FileExtension = ".Fixture";
        ObjectManagementButton.FileDescription = "Fixture Files (*.Fixture)|*.Fixture|All Files (*.*)|*.*";
        ObjectManagementButton.LoadType = typeof(Fixture);
        ObjectManagementButton.EditorPanel = ManagementTabsPanel;
        ObjectManagementButton.RelFile = "Fixture.xml";
        ObjectManagementButton.LoadResources = [];
        ObjectManagementButton.SetFileDelegate = null;

        // 初始化渲染对象
        _displayee = new FixtureEditorDisplayee();
        _displayee.FixtureGetter = () => Fixture;
        _displayee.Config = _config;

        // The displayee is given a getter rather than a fixture, so the canvas can reach whichever
        // fixture the service currently holds.
        RenderCanvas.DispEngine.Displayee = _displayee;

        // 设置默认视图为等轴测视图
        RenderCanvas.DispEngine.SetViewToIsometricView();

        // 初始化显示选项
        InitializeDisplayOptions();

        // 初始化几何管理控件
        GeometryManagementControl.GetterFunc = () => Fixture?.Geom as IStlSource;
        GeometryManagementControl.SetterFunc = async (geometry) =>
        {
            try
            {
                var fixture = Fixture;
                if (fixture != null)
                {
                    var oldGeometry = fixture.Geom;
                    fixture.Geom = geometry!;
                    
                    // The same instance means its contents changed in place, so only the fixture's
                    // geometry cache is cleared. A different instance instead resets the camera to
                    // the isometric view through the runner.
                    if (ReferenceEquals(oldGeometry, geometry))
                    {
                        fixture.ClearGeomCache();
                    }
                    else
                    {
                        // The lambda ignores the runner's cancellation token.
                        _looseRunner.TryRun(token =>
                        {
                            RenderCanvas.DispEngine.SetViewToIsometricView();
                        });
                    }
                }
                // All work above is synchronous; this await only satisfies the async lambda.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        GeometryManagementControl.UpdateByContentFunc = async () =>
        {
            try
            {
                var fixture = Fixture;
                if (fixture != null)
                {
                    // A content refresh keeps the geometry object and only drops the fixture's
                    // cached data.
                    fixture.ClearGeomCache();
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        GeometryManagementControl.BaseDirectory = MachiningProject?.BaseDirectory;
        GeometryManagementControl.UpdateUI();

        // 初始化工件变换器控件
        GeomToWorkpieceTransformerControl.GetTransformerFunc = () => Fixture?.GeomToWorkpieceTransformer;
        GeomToWorkpieceTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                var fixture = Fixture;
                if (fixture != null)
                {
                    // The assignment is silently skipped when no fixture is loaded.
                    fixture.GeomToWorkpieceTransformer = transformer!;
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        // The editor has already written the typed value into the fixture's own transformer,
        // which the canvas reads through the displayee; the update only has to be accepted.
        GeomToWorkpieceTransformerControl.UpdateByTransformerFunc = () => Task.CompletedTask;
        GeomToWorkpieceTransformerControl.UpdateUI();

        // 初始化工作台变换器控件
        GeomToTableTransformerControl.GetTransformerFunc = () => Fixture?.GeomToTableTransformer;
        // This mirrors the workpiece transformer wiring but writes the table-side transformer.
        GeomToTableTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                var fixture = Fixture;
                if (fixture != null)
                {
                    fixture.GeomToTableTransformer = transformer!;
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        };
        GeomToTableTransformerControl.UpdateByTransformerFunc = () => Task.CompletedTask;
        GeomToTableTransformerControl.UpdateUI();

        // The view dropdown drives the same engine as the canvas, so view changes apply there.
        ViewDropdown.DispEngine = RenderCanvas.DispEngine;
    }

    /// <summary>
    /// 初始化显示选项
    /// </summary>
    private void InitializeDisplayOptions()
    {
        // 设置初始状态
        ShowGeomAnchorCheckBox.IsChecked = _displayee.ShowGeomAnchor;
        ShowWorkpieceBuckleCheckBox.IsChecked = _displayee.ShowWorkpieceBuckle;
        ShowTableBuckleCheckBox.IsChecked = _displayee.ShowTableBuckle;
        
        // 设置渲染模式
        switch (_displayee.RenderingMode)
        {
            // A mode other than these three leaves every radio button unchecked.
            case Solid.RenderingModeEnum.Solid:
                SolidRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Edge:
                EdgeRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Hide:
                HideRadioButton.IsChecked = true;
                break;
        }
        
        // 注册事件处理器
        ShowGeomAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowGeomAnchor), true);
        ShowGeomAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowGeomAnchor), false);
        
        ShowWorkpieceBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowWorkpieceBuckle), true);
        ShowWorkpieceBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowWorkpieceBuckle), false);
        
        ShowTableBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowTableBuckle), true);
        ShowTableBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowTableBuckle), false);
        
        // Only Checked is handled: checking one radio button unchecks its siblings, and the new
        // one sets the mode.
        SolidRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Solid);
        EdgeRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Edge);
        HideRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Hide);
    }
    
    /// <summary>
    /// 更新显示选项
    /// </summary>
    private void UpdateDisplayOption(string propertyName, bool value)
    {
        try
        {
            // This guards against events arriving when InitializeComponents failed before
            // assigning the displayee.
            if (_displayee != null)
            {
                // The names come from nameof, so they match these cases exactly; any other name is
                // ignored.
                switch (propertyName)
                {
                    case nameof(_displayee.ShowGeomAnchor):
                        _displayee.ShowGeomAnchor = value;
                        break;
                    case nameof(_displayee.ShowWorkpieceBuckle):
                        _displayee.ShowWorkpieceBuckle = value;
                        break;
                    case nameof(_displayee.ShowTableBuckle):
                        _displayee.ShowTableBuckle = value;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 更新渲染模式
    /// </summary>
    private void UpdateRenderingMode(Solid.RenderingModeEnum mode)
    {
        try
        {
            if (_displayee != null)
            {
                _displayee.RenderingMode = mode;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes the runner disposal happen at most once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Only the explicit path touches the runner; the finalizer path skips managed
                // objects, which may already be finalized.
                _looseRunner.Dispose();
            }
            
            _disposed = true;
        }
    }

    ~FixturePage()
    {
        // The finalizer only sets the disposed flag.
        Dispose(disposing: false);
    }
}
