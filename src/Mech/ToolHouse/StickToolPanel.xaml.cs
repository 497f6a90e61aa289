/*
 * Edits a MillingTool in a WPF user control that shows its notes and two clamping numbers in text
 * boxes, hosts a cutter panel and a holder panel as children, and wires an ObjectManagementButton
 * that loads or pastes whole tools. Assigning MillingTool pushes the model into the controls while
 * _isUpdating is set, so the TextChanged handlers do not write back during that refresh. Edits
 * flow the other way: text boxes and child panels write into the current tool, refresh the
 * dependent clamping text, and raise OnToolChanged. BaseDirectory is forwarded to the button and
 * both child panels whenever it is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Hi.HiNcKits;
using Hi.Milling.MillingTools;
using Hi.Milling;
using Hi.MachiningProcs;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// 刀具编辑面板，用于显示和编辑 MillingTool 的各项属性
/// </summary>
public partial class StickToolPanel : UserControl, INotifyPropertyChanged
{
    private MillingTool _millingTool;
    /// <summary>
    /// True while code, not the user, is writing text boxes; the TextChanged handlers return early
    /// while it is set, which blocks model writes and stops the two clamping boxes from updating
    /// each other in a loop.
    /// </summary>
    private bool _isUpdating = false;
    private CutterManagementPanel _cutterPanel;
    private HolderPanel _holderPanel;
    private string _baseDirectory;
    /// <summary>
    /// Resolved from App.ServiceProvider during field initialisation, so the provider must already
    /// be built before any instance is created.
    /// </summary>
    private readonly ILogger<StickToolPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<StickToolPanel>>();

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Carries no arguments, so listeners read MillingTool themselves after a load, paste,
    /// child-panel change, note edit or clamping edit.
    /// </summary>
    public event Action OnToolChanged;

    /// <summary>
    /// 获取或设置基础目录
    /// </summary>
    public string BaseDirectory
    {
        get => _baseDirectory;
        // Children that are still null are skipped; InitializeComponents copies whatever value is
        // current into them when it creates them.
        set
        {
            _baseDirectory = value;
            // 向下传递给子面板
            if (ObjectManagementButton != null)
            {
                ObjectManagementButton.BaseDirectory = _baseDirectory;
            }
            if (_cutterPanel != null)
            {
                _cutterPanel.BaseDirectory = _baseDirectory;
            }
            if (_holderPanel != null)
            {
                _holderPanel.BaseDirectory = _baseDirectory;
            }
        }
    }

    /// <summary>
    /// 获取机械加工项目服务
    /// </summary>
    public LocalProjectService MachiningProjectService { get; }

    /// <summary>
    /// 获取当前机械加工项目
    /// </summary>
    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;

    // 用户服务
    private UserService UserService { get; }

    public StickToolPanel()
    {
        // 从依赖注入容器中获取用户服务
        UserService = App.ServiceProvider.GetRequiredService<UserService>();
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
        // InitializeComponent must come first because InitializeComponents uses the controls named
        // in the XAML.
        InitializeComponent();
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        // 初始化 ObjectManagementButton
        ObjectManagementButton.TargetObjectGetter = () => _millingTool;
        // Values that are not a MillingTool are ignored; accepted ones go through the MillingTool
        // property so the UI refreshes, but unlike a load or paste no OnToolChanged is raised
        // here.
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is MillingTool tool)
            {
                MillingTool = tool;
            }
        };
        ObjectManagementButton.BaseDirectory = BaseDirectory;
        ObjectManagementButton.FileExtension = ".MillingTool";
        ObjectManagementButton.FileDescription = GetResource("StickTool_FileDescription");
        ObjectManagementButton.LoadType = typeof(MillingTool);
        ObjectManagementButton.LoadResources = new object[] { };
        ObjectManagementButton.SetFileDelegate = null;
        ObjectManagementButton.EditorPanel = StickToolContentPresenter;

        ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
        ObjectManagementButton.ObjectPasted += OnObjectPasted;

        // 初始化刀体面板和刀柄面板
        _cutterPanel = new CutterManagementPanel();
        _cutterPanel.BaseDirectory = BaseDirectory;
        _cutterPanel.OnCutterChanged += OnCutterChanged;

        _holderPanel = new HolderPanel();
        _holderPanel.BaseDirectory = BaseDirectory;
        _holderPanel.OnHolderChanged += OnHolderChanged;

        // 将子面板放置到容器中
        CutterContentPresenter.Content = _cutterPanel;
        HolderContentPresenter.Content = _holderPanel;

        // 根据用户服务的 EnablePhysics 属性显示/隐藏物理模拟标签
        UpdatePhysicsTabVisibility();
    }

    private void OnObjectLoaded(object obj)
    {
        if (obj is MillingTool tool)
        {
            // Assigning through the property rebuilds the UI before listeners are notified.
            MillingTool = tool;
            OnToolChanged?.Invoke();
        }
    }

    private void OnObjectPasted(object obj)
    {
        if (obj is MillingTool tool)
        {
            MillingTool = tool;
            OnToolChanged?.Invoke();
        }
    }

    private void OnCutterChanged()
    {
        // A null cutter from the child panel leaves the tool's cutter unchanged and raises
        // nothing.
        if (MillingTool != null && _cutterPanel.Cutter != null)
        {
            MillingTool.Cutter = _cutterPanel.Cutter;
            // The clamping boxes are re-read from the tool after the swap so they show the tool's
            // current values.
            UpdateClampingValues();
            OnToolChanged?.Invoke();
        }
    }

    private void OnHolderChanged()
    {
        if (MillingTool != null && _holderPanel.CurrentHolder != null)
        {
            MillingTool.Holder = _holderPanel.CurrentHolder;
            UpdateClampingValues();
            OnToolChanged?.Invoke();
        }
    }

    /// <summary>
    /// 获取或设置刀具
    /// </summary>
    public MillingTool MillingTool
    {
        get => _millingTool;
        set
        {
            // There is no equality check, so assigning the same tool again still raises
            // PropertyChanged and rebuilds every control.
            _millingTool = value;
            OnPropertyChanged(nameof(MillingTool));
            UpdateUI();
        }
    }

    /// <summary>
    /// 更新界面 - 将数据模型中的值显示到界面控件
    /// </summary>
    private void UpdateUI()
    {
        if (_isUpdating) return;

        try
        {
            _isUpdating = true;

            if (MillingTool != null)
            {
                NoteTextBox.Text = MillingTool.Note ?? "";
                AbstractNoteTextBox.Text = MillingTool.AbstractNote ?? "";

                UpdateCutterPanel();
                UpdateHolderPanel();
                UpdateClampingValues();
            }
            else
            {
                // With no tool, all four text boxes are cleared and both child panels receive
                // null; UpdateClampingValues is skipped because it needs a tool.
                NoteTextBox.Text = "";
                AbstractNoteTextBox.Text = "";
                ExposedCutterHeightTextBox.Text = "";
                PreservedDistanceTextBox.Text = "";
                UpdateCutterPanel();
                UpdateHolderPanel();
            }
        }
        catch (Exception ex)
        {
            // Refresh errors are logged and swallowed; the finally block always clears the flag so
            // later user edits are not silently ignored.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// 更新刀体面板
    /// </summary>
    private void UpdateCutterPanel()
    {
        if (_cutterPanel != null)
        {
            _cutterPanel.Cutter = MillingTool?.Cutter;
        }
    }

    /// <summary>
    /// 更新刀柄面板
    /// </summary>
    private void UpdateHolderPanel()
    {
        if (_holderPanel != null)
        {
            _holderPanel.CurrentHolder = MillingTool?.Holder;
        }
    }

    /// <summary>
    /// 更新夹持相关数值
    /// </summary>
    private void UpdateClampingValues()
    {
        if (MillingTool != null)
        {
            // F3 gives three decimals in the current culture, e.g. 25.4 is shown as "25.400";
            // double.TryParse in the handlers reads with the same culture.
            ExposedCutterHeightTextBox.Text = MillingTool.ExposedCutterHeight_mm.ToString("F3");
            PreservedDistanceTextBox.Text = MillingTool.PreservedDistanceBetweenFluteAndSpindleNose_mm.ToString("F3");
        }
    }

    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips writes caused by UpdateUI and edits made while no tool is loaded.
        if (_isUpdating || MillingTool == null) return;

        try
        {
            MillingTool.Note = NoteTextBox.Text;
            OnToolChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void ExposedCutterHeightTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingTool == null) return;

        try
        {
            // Text that does not parse, such as "abc" or a lone "-", leaves the model untouched
            // and raises nothing, so half-typed input is tolerated.
            if (double.TryParse(ExposedCutterHeightTextBox.Text, out double value))
            {
                MillingTool.ExposedCutterHeight_mm = value;
                // Reads the tool's preserved distance back into the other box, so it shows
                // whatever value the tool holds after this write.
                UpdatePreservedDistanceFromExposedHeight();
                OnToolChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void PreservedDistanceTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || MillingTool == null) return;

        try
        {
            if (double.TryParse(PreservedDistanceTextBox.Text, out double value))
            {
                MillingTool.PreservedDistanceBetweenFluteAndSpindleNose_mm = value;
                UpdateExposedHeightFromPreservedDistance();
                OnToolChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private void UpdatePreservedDistanceFromExposedHeight()
    {
        // The caller already saw the flag clear, so this runs; setting the flag keeps the
        // programmatic write from firing PreservedDistanceTextBox_TextChanged and bouncing back
        // into the box the user is typing in.
        if (_isUpdating || MillingTool == null) return;

        try
        {
            _isUpdating = true;
            PreservedDistanceTextBox.Text = MillingTool.PreservedDistanceBetweenFluteAndSpindleNose_mm.ToString("F3");
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void UpdateExposedHeightFromPreservedDistance()
    {
        // The mirror of the method above: the flag stops the write to the exposed-height box from
        // re-entering its own TextChanged handler.
        if (_isUpdating || MillingTool == null) return;

        try
        {
            _isUpdating = true;
            ExposedCutterHeightTextBox.Text = MillingTool.ExposedCutterHeight_mm.ToString("F3");
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private string GetResource(string key)
    {
        try
        {
            // FindResource throws when the key is missing, and a non-string resource becomes null;
            // in both cases the key itself is returned as the display text.
            return Application.Current.FindResource(key) as string ?? key;
        }
        catch
        {
            return key;
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 根据用户服务的 EnablePhysics 属性更新物理模拟标签可见性
    /// </summary>
    private void UpdatePhysicsTabVisibility()
    {
        // Tab index 3 is fixed; with fewer than four tabs nothing changes. The tab is visible only
        // when EnablePhysics is true, and a false value or a null service collapses it. In this
        // code it runs once, from InitializeComponents.
        if (StickToolTabControl != null && StickToolTabControl.Items.Count > 3)
        {
            // 获取物理模拟标签（索引3）
            var physicsTab = StickToolTabControl.Items[3] as TabItem;
            if (physicsTab != null)
            {
                // 根据 EnablePhysics 属性控制可见性
                physicsTab.Visibility = UserService?.EnablePhysics == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
