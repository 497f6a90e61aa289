/*
 * Edits a milling cutter through a WPF panel. Setting MillingCutter runs UpdateUI, which pushes
 * the cutter into the profile, geometry, material, property, flute inner beam and optimization
 * sub-panels and into the text boxes. Edits from those sub-panels and from the text boxes go back
 * into the same cutter object and raise OnCutterChanged. The shared _isUpdating flag keeps the
 * control writes made during UpdateUI from being treated as user edits. The constructor must
 * create the XAML elements and then the sub-panels before any cutter is assigned, because UpdateUI
 * uses both.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Hi.Geom;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class MillingCutterPanel : UserControl, INotifyPropertyChanged
{

    /// <summary>
    /// 用户服务，用于权限和方式设置
    /// </summary>
    public UserService UserService { get; }
    
    /// <summary>
    /// Backing field for MillingCutter; the property setter is the only place that assigns it.
    /// </summary>
    private Hi.Milling.Cutters.MillingCutter? _millingCutter;
    /// <summary>
    /// True while UpdateUI writes values into controls. Change handlers that fire from those writes
    /// check it and return without writing back or raising OnCutterChanged.
    /// </summary>
    private bool _isUpdating;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 属性改变时，在面板外产生响应，需要队列更新
    /// </summary>
    public event Action? OnCutterChanged;
    
    private string? _baseDirectory;
    /// <summary>
    /// 基本路径，用于打开文件选择界面时候的指向路径; passed on to the material panel.
    /// </summary>
    public string? BaseDirectory
    {
        get => _baseDirectory;
        set
        {
            _baseDirectory = value;
            // The material panel exists once the constructor has run, so later values reach it;
            // the null check covers calls made before InitializeComponents.
            if (_materialTabPanel != null) _materialTabPanel.BaseDirectory = value;
        }
    }
    


    /// <summary>
    /// 本地工程服务，用于存储工程数据
    /// </summary>
    public LocalProjectService MachiningProjectService { get; }

    /// <summary>
    /// 工程数据，相当于项目工程管理器
    /// </summary>
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
    
    
    /// <summary>
    /// 刀具节流参数
    /// </summary>
    public Hi.NcOpt.MillingCutterOptOption? OptLimit
    {
        // Nothing is stored here; the value is read from the optimization panel, or is null when
        // that panel is missing.
        get => _optimizationPanel?.OptLimit;
        set
        {
            // A value set before the optimization panel exists is dropped.
            if (_optimizationPanel != null)
                _optimizationPanel.OptLimit = value;
        }
    }
    

    
    /// <summary>
    /// 控制的铣刀刀具类，为空则相当于复位按钮
    /// </summary>
    public MillingCutter? MillingCutter
    {
        get => _millingCutter;
        set
        {
            // Assigning null clears every field in UpdateUI. Assigning the same reference still
            // raises PropertyChanged and rebuilds the UI.
            _millingCutter = value;
            OnPropertyChanged(nameof(MillingCutter));
            UpdateUI();
        }
    }

    
    // 面板
    private AptProfilePanel _aptProfilePanel;
    private CustomSpinningProfilePanel _customSpinningProfilePanel;
    private MaterialTabPanel _materialTabPanel;
    private PropertyTabPanel _propertyTabPanel;
    private FluteInnerBeamPanel _fluteInnerBeamPanel;
    private OptimizationPanel _optimizationPanel;

    
    
    /// <summary>
    /// Resolved from App.ServiceProvider during field initialization, before the constructor body
    /// runs; GetRequiredService throws if the logger is not registered.
    /// </summary>
    private readonly ILogger<MillingCutterPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<MillingCutterPanel>>();

    public MillingCutterPanel()
    {
        UserService = App.ServiceProvider.GetRequiredService<UserService>();
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
        
        // InitializeComponent must run first, because InitializeComponents assigns into named XAML
        // elements such as MaterialContentPresenter and UpperBeamGeomPanel.
        InitializeComponent();
        InitializeComponents();
        // Tab visibility is computed here from EnablePhysics at construction time.
        UpdatePhysicsTabsVisibility();
    }
    
    /// <summary>
    /// Creates each sub-panel, hosts it in its presenter and subscribes to its change event. Each
    /// handler ignores changes while _isUpdating is set or while no cutter is assigned.
    /// </summary>
    private void InitializeComponents()
    {
        // 创建APT轮廓面板实例
        _aptProfilePanel = new AptProfilePanel();
        // A profile edit changes the cutter shape, so cached derived data is cleared before
        // listeners are notified.
        _aptProfilePanel.OnProfileChanged += () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                MillingCutter.ClearCache();
                OnCutterChanged?.Invoke();
            }
        };

        // 创建自定义旋转刀具轮廓面板实例
        _customSpinningProfilePanel = new CustomSpinningProfilePanel();
        _customSpinningProfilePanel.OnProfileChanged += () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                MillingCutter.ClearCache();
                OnCutterChanged?.Invoke();
            }
        };

        // 创建材料选项面板实例
        _materialTabPanel = new MaterialTabPanel();
        // BaseDirectory is still unset here; the BaseDirectory setter forwards later values.
        _materialTabPanel.BaseDirectory = BaseDirectory;
        // A material change only notifies listeners; unlike the shape-related handlers, it does
        // not clear the cutter cache.
        _materialTabPanel.OnMaterialChanged += () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                OnCutterChanged?.Invoke();
            }
        };
        MaterialContentPresenter.Content = _materialTabPanel;


        // 创建属性选项面板实例
        _propertyTabPanel = new PropertyTabPanel();
        _propertyTabPanel.OnPropertyChangedEvent += () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                OnCutterChanged?.Invoke();
            }
        };

        // Switching integral mode can change InsertNum, so the insert tab and fields are
        // re-evaluated. The cutter is then reassigned so the material panel reloads. This handler
        // does not raise OnCutterChanged.
        _propertyTabPanel.OnIntegralModeChanged += () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                UpdateInsertCutterTabVisibility();
                UpdateInsertCutterUI();
                _materialTabPanel.MillingCutter = MillingCutter;
            }
        };

        PropertyContentPresenter.Content = _propertyTabPanel;

        // 创建刀齿流道面板实例
        _fluteInnerBeamPanel = new FluteInnerBeamPanel();
        _fluteInnerBeamPanel.OnInnerBeamChanged += () => {
            if (!_isUpdating && MillingCutter != null)
            {
                MillingCutter.ClearCache();
                OnCutterChanged?.Invoke();
            }
        };
        FluteInnerBeamContentPresenter.Content = _fluteInnerBeamPanel;

        // 创建优化面板实例
        _optimizationPanel = new OptimizationPanel();
        // This handler checks only _isUpdating, so it notifies listeners even when no cutter is
        // assigned.
        _optimizationPanel.OnOptimizationChanged += () =>
        {
            if (!_isUpdating)
            {
                OnCutterChanged?.Invoke();
            }
        };
        OptimizationContentPresenter.Content = _optimizationPanel;

        // 初始化几何体管理面板（延迟初始化，MillingCutter可能为空）
        UpperBeamGeomPanel.GetterFunc = () => MillingCutter?.UpperBeamGeom as IStlSource;
        // Only geometries that implement IGetStl are stored. Any other value, or a call made with
        // no cutter, leaves the cutter unchanged.
        UpperBeamGeomPanel.SetterFunc = async (geom) =>
        {
            if (!_isUpdating && MillingCutter != null && geom is IGetStl getStl)
            {
                MillingCutter.UpperBeamGeom = getStl;
                MillingCutter.ClearCache();
                OnCutterChanged?.Invoke();
            }

            // The lambdas have no real asynchronous work, so awaiting an already completed task
            // just returns a finished Task.
            await Task.CompletedTask;
        };
        UpperBeamGeomPanel.UpdateByContentFunc = async () =>
        {
            if (!_isUpdating && MillingCutter != null)
            {
                // 几何体内容更新时，清除缓存并刷新视图
                MillingCutter.ClearCache();
                OnCutterChanged?.Invoke();
            }

            await Task.CompletedTask;
        };
        UpperBeamGeomPanel.EnableExtendedCylinder = true;
    }
    
    /// <summary>
    /// 根据 UserService 的 EnablePhysics 属性控制属性相关选项卡的可见性
    /// </summary>
    private void UpdatePhysicsTabsVisibility()
    {
        // A null UserService counts as physics disabled, because null == true is false.
        var visibility = UserService?.EnablePhysics == true ? Visibility.Visible : Visibility.Collapsed;
        PropertyTab.Visibility = visibility;
        MaterialTab.Visibility = visibility;
        FluteContoursTab.Visibility = visibility;
        FluteInnerBeamTab.Visibility = visibility;
        OptimizationTab.Visibility = visibility;
        UpdateInsertCutterTabVisibility();
    }
    
    /// <summary>
    /// 根据刀具的 InsertNum 是否大于0来控制"可置换刀+提速"选项卡的可见性
    /// </summary>
    private void UpdateInsertCutterTabVisibility()
    {
        // The insert tab is shown only when physics is enabled and a cutter has InsertNum > 0. For
        // example, InsertNum 0 or no cutter hides it.
        if (UserService?.EnablePhysics == true && MillingCutter != null)
        {
            var showInsertTab = MillingCutter.InsertNum > 0;
            InsertCutterTab.Visibility = showInsertTab ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            InsertCutterTab.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 更新UI
    /// </summary>
    private void UpdateUI()
    {
        // Drops nested calls, for example one caused by a sub-panel reacting to its own cutter
        // assignment while this update is running.
        if (_isUpdating) return;

        try
        {
            // The flag is set inside the try block so the finally block always clears it, even
            // when a sub-panel update throws.
            _isUpdating = true;

            if (MillingCutter != null)
            {
                // 更新轮廓类型和参数
                UpdateProfileUI();

                // 更新几何体面板（基光束）
                UpperBeamGeomPanel.UpdateUI().Wait();

                // 更新可置换刀
                UpdateInsertCutterTabVisibility();
                // Runs while _isUpdating is true, so the insert text box writes do not loop back
                // through their TextChanged handlers.
                UpdateInsertCutterUI();

                // 更新材料选项
                _materialTabPanel.MillingCutter = MillingCutter;

                // 更新属性选项
                _propertyTabPanel.MillingCutter = MillingCutter;

                // 更新基本信息
                NameTextBox.Text = MillingCutter.Name ?? "";
                AbstractNoteTextBox.Text = MillingCutter.AbstractNote ?? "";
                // Null strings are shown as empty. Each write raises TextChanged, but those
                // handlers return early because _isUpdating is true.
                NoteTextBox.Text = MillingCutter.Note ?? "";

                // 仅在物理功能启用时更新刀齿流道面板和优化面板
                if (UserService?.EnablePhysics == true)
                {
                    // 更新刀齿流道面板
                    _fluteInnerBeamPanel.MillingCutter = MillingCutter;

                    // 更新优化面板
                    _optimizationPanel.MillingCutter = MillingCutter;
                }
            }
            else
            {
                // 清空所有UI
                ProfileTypeComboBox.SelectedIndex = -1;
                // With no cutter, the profile editor is removed and the type selection is cleared.
                ProfileContentPresenter.Content = null;
                // Waiting synchronously keeps the geometry panel refresh inside the _isUpdating
                // window. Its GetterFunc now returns null, which empties that view.
                UpperBeamGeomPanel.UpdateUI().Wait();
                _materialTabPanel.MillingCutter = null;
                _propertyTabPanel.MillingCutter = null;
                _fluteInnerBeamPanel.MillingCutter = null;
                _optimizationPanel.MillingCutter = null;
                // With MillingCutter null, this always collapses the insert tab.
                UpdateInsertCutterTabVisibility();
                NameTextBox.Text = "";
                AbstractNoteTextBox.Text = "";
                NoteTextBox.Text = "";
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so the controls can be left partly updated.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            // Clearing the flag re-enables the change handlers for user edits.
            _isUpdating = false;
        }
    }
    
    /// <summary>
    /// 更新轮廓相关UI
    /// </summary>
    private void UpdateProfileUI()
    {
        // 检查是否使用 APT Profile
        if (MillingCutter!.ShaperProfile is AptProfile aptProfile)
        {
            // 更新APT刀具可视化面板
            _aptProfilePanel.AptProfile = aptProfile;

            // 设置为APT类型
            ProfileContentPresenter.Content = _aptProfilePanel;

            // 设置ComboBox选择（根据APT实例类型）
            if (aptProfile.Apt is GeneralApt)
                ProfileTypeComboBox.SelectedIndex = 0;
            else if (aptProfile.Apt is BallApt)
                ProfileTypeComboBox.SelectedIndex = 1;
            else if (aptProfile.Apt is ColumnApt)
                ProfileTypeComboBox.SelectedIndex = 2;
            else if (aptProfile.Apt is ConeApt)
                ProfileTypeComboBox.SelectedIndex = 3;
            else if (aptProfile.Apt is TaperApt)
                ProfileTypeComboBox.SelectedIndex = 4;
        }
        // 检查是否使用 Custom Spinning Profile
        else if (MillingCutter.ShaperProfile is CustomSpinningProfile customProfile)
        {
            // 设置ComboBox选择为Custom Spinning Profile
            ProfileTypeComboBox.SelectedIndex = 5;
            
            // 更新自定义旋转刀具可视化面板
            _customSpinningProfilePanel.CustomSpinningProfile = customProfile;

            // 设置为自定义轮廓面板
            ProfileContentPresenter.Content = _customSpinningProfilePanel;
        }
        else
        {
            // A shaper profile of any other type leaves no selection and no editor. Indexes 0–5
            // here must match the switch in ProfileTypeComboBox_SelectionChanged.
            ProfileTypeComboBox.SelectedIndex = -1;
            ProfileContentPresenter.Content = null;
        }
    }

    /// <summary>
    /// 更新可置换刀相关UI（已整合到主面板）
    /// </summary>
    private void UpdateInsertCutterUI()
    {
        // With InsertNum 0 the text boxes keep their previous contents; the tab is hidden by
        // UpdateInsertCutterTabVisibility instead.
        if (MillingCutter != null && MillingCutter.InsertNum > 0)
        {
            InsertNumberTextBox.Text = MillingCutter.InsertNum.ToString();
            // "G4" keeps four significant digits, for example 12.3456 → "12.35". When this is
            // reached from the integral-mode handler, _isUpdating is false, so the TextChanged
            // handlers store these rounded values back into the cutter.
            InsertMassTextBox.Text = MillingCutter.SingleInsertMass_g.ToString("G4");
            InsertThicknessTextBox.Text = MillingCutter.InsertThickness_mm.ToString("G4");
        }
    }
    
    /// <summary>
    /// Builds a new APT of the chosen type, or for index 5 a custom profile. Any other index, such
    /// as -1 after a reset, leaves apt null and changes nothing.
    /// </summary>
    private void ProfileTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            IAptBased? apt = null;
            switch (ProfileTypeComboBox.SelectedIndex)
            {
                case 0: apt = new GeneralApt(); break;
                case 1: apt = new BallApt(); break;
                case 2: apt = new ColumnApt(); break;
                case 3: apt = new ConeApt(); break;
                case 4: apt = new TaperApt(); break;
                case 5: // User Define (Matrix)
                    // The custom profile starts from a new Cylindroid and carries over no
                    // dimensions from the old profile.
                    MillingCutter.ShaperProfile = new CustomSpinningProfile(new Cylindroid());
                    UpdateProfileUI();
                    OnCutterChanged?.Invoke();
                    return;
            }

            if (apt != null)
            {
                // 尝试从现有 Profile 中保留主要尺寸属性
                if (MillingCutter.ShaperProfile is AptProfile oldProfile && oldProfile.Apt != null)
                {
                    // Diameter and flute height are carried over only when the old profile was
                    // APT-based. For example, switching from a ball cutter with diameter 10 to a
                    // column keeps 10.
                    apt.Diameter_mm = oldProfile.Apt.Diameter_mm;
                    apt.FluteHeight_mm = oldProfile.Apt.FluteHeight_mm;
                    // 其他属性通过接口复制
                    // 这里至少保证基本长度一致
                    CopyAptProperties(oldProfile.Apt, apt);
                }

                // UpdateProfileUI selects the same index again, which does not raise
                // SelectionChanged a second time.
                MillingCutter.ShaperProfile = new AptProfile(apt);
                UpdateProfileUI();
                OnCutterChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Copies each optional parameter only when both APTs implement its interface. For example,
    /// Rc_mm is copied only if both source and target are IAptRc; any other parameter keeps the
    /// target's default.
    /// </summary>
    private void CopyAptProperties(IAptBased source, IAptBased target)
    {
        if (source is IAptRc sRc && target is IAptRc tRc) tRc.Rc_mm = sRc.Rc_mm;
        if (source is IAptRr sRr && target is IAptRr tRr) tRr.Rr_mm = sRr.Rr_mm;
        if (source is IAptRz sRz && target is IAptRz tRz) tRz.Rz_mm = sRz.Rz_mm;
        if (source is IAptAlpha sAlpha && target is IAptAlpha tAlpha) tAlpha.Alpha_deg = sAlpha.Alpha_deg;
        if (source is IAptBeta sBeta && target is IAptBeta tBeta) tBeta.Beta_deg = sBeta.Beta_deg;
    }

    /// <summary>
    /// 可置换刀颗粒数TextBox的文本改变事件处理（已整合到主面板）
    /// </summary>
    private void InsertNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // Text that is not an integer is ignored and the cutter keeps its old value. Any
            // parsed int, including 0 or a negative number, is stored as is.
            if (int.TryParse(InsertNumberTextBox.Text, out var number))
            {
                MillingCutter.InsertNum = number;
                OnCutterChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 可置换刀单颗质量TextBox的文本改变事件处理（已整合到主面板）
    /// </summary>
    private void InsertMassTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // double.TryParse uses the current culture, so the decimal separator follows system
            // settings. Unparsable text leaves the mass unchanged.
            if (double.TryParse(InsertMassTextBox.Text, out var mass))
            {
                MillingCutter.SingleInsertMass_g = mass;
                OnCutterChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 可置换刀单片厚度TextBox的文本改变事件处理（已整合到主面板）
    /// </summary>
    private void InsertThicknessTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // Every keystroke that produces a parsable number updates the thickness and notifies
            // listeners immediately.
            if (double.TryParse(InsertThicknessTextBox.Text, out var thickness))
            {
                MillingCutter.InsertThickness_mm = thickness;
                OnCutterChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    // ==================== 基本信息选项卡事件处理 ====================

    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // The name is written and listeners are notified on every keystroke.
            MillingCutter.Name = NameTextBox.Text;
            OnCutterChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingCutter == null) return;

        try
        {
            // Only the full note is written back here; AbstractNoteTextBox is filled by UpdateUI
            // but has no handler in this class.
            MillingCutter.Note = NoteTextBox.Text;
            OnCutterChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Raised by the MillingCutter setter, with that property's name.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
