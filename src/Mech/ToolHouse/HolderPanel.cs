/*
 * Picks and edits an IHolder in a WPF control. A combo box chooses None, Cylindroid or Freeform,
 * and a content area hosts the sub-panel for the current holder's type. An object management
 * button is given delegates bound to the current holder, a ".Holder" extension and that sub-panel
 * as its editor, and loaded or pasted holders become current. Setting CurrentHolder refreshes the
 * combo and sub-panel under the _isUpdating guard. Choosing a different type in the combo replaces
 * the holder with a new default one of that kind. OnHolderChanged is raised on load, on paste and
 * on a real type switch, and is also forwarded from the sub-panels.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.NaviKits;
using Hi.NcMech.Holders;
using HiNC_2025_win_desktop.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// 刀架面板
/// </summary>
public partial class HolderPanel : UserControl, INotifyPropertyChanged
{
    private readonly ILogger<HolderPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<HolderPanel>>();
    private IHolder? _currentHolder;
    private bool _isUpdating = false;
    /// <summary>
    /// Tag of the last handled combo selection. It starts at "None" to match index 0.
    /// </summary>
    private string _currentHolderType = "None";
    private string? _baseDirectory;

    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// 刀架变化事件
    /// </summary>
    public event Action? OnHolderChanged;

    /// <summary>
    /// 当前刀架
    /// </summary>
    public IHolder? CurrentHolder
    {
        get => _currentHolder;
        set
        {
            // Reference comparison: assigning the instance already held does not raise
            // PropertyChanged or refresh the UI.
            if (_currentHolder != value)
            {
                _currentHolder = value;
                OnPropertyChanged(nameof(CurrentHolder));
                UpdateUI();
            }
        }
    }

    /// <summary>
    /// 基础目录
    /// </summary>
    public string? BaseDirectory
    {
        get => _baseDirectory;
        set
        {
            _baseDirectory = value;
            // ObjectManagementButton is set by InitializeComponent; the check skips forwarding
            // while the button is still null.
            if (ObjectManagementButton != null)
            {
                ObjectManagementButton.BaseDirectory = _baseDirectory;
            }
        }
    }

    public HolderPanel()
    {
        InitializeComponent();
        InitializeComponents();
    }

    /// <summary>
    /// 初始化组件
    /// </summary>
    private void InitializeComponents()
    {
        // 初始化对象管理按钮
        ObjectManagementButton.TargetObjectGetter = () => _currentHolder;
        // Values that are not an IHolder are silently ignored.
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is IHolder holder)
            {
                CurrentHolder = holder;
            }
        };
        // BaseDirectory is still null during construction; the setter forwards values assigned
        // later.
        ObjectManagementButton.BaseDirectory = BaseDirectory;
        ObjectManagementButton.FileExtension = ".Holder";
        ObjectManagementButton.FileDescription = GetResource("Holder_FileDescription");
        ObjectManagementButton.LoadType = typeof(IHolder);
        ObjectManagementButton.LoadResources = Array.Empty<object>();
        ObjectManagementButton.SetFileDelegate = null;
        // The content area that hosts the type-specific sub-panel is handed to the button as its
        // editor.
        ObjectManagementButton.EditorPanel = HolderSubManagementPanel;
        ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
        ObjectManagementButton.ObjectPasted += OnObjectPasted;

        // 初始化类型选择
        HolderTypeComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// 对象加载事件处理
    /// </summary>
    private void OnObjectLoaded(object obj)
    {
        // The CurrentHolder setter does the UI refresh. If the loaded instance is the one already
        // held, the refresh is skipped but OnHolderChanged is still raised.
        if (obj is IHolder holder)
        {
            CurrentHolder = holder;
            OnHolderChanged?.Invoke();
        }
    }

    /// <summary>
    /// 对象粘贴事件处理
    /// </summary>
    private void OnObjectPasted(object obj)
    {
        if (obj is IHolder holder)
        {
            CurrentHolder = holder;
            OnHolderChanged?.Invoke();
        }
    }

    /// <summary>
    /// 更新UI显示
    /// </summary>
    private void UpdateUI()
    {
        if (_isUpdating) return;

        try
        {
            // An IHolder of any type other than the two checked leaves the combo and the content
            // area unchanged.
            _isUpdating = true;

            // 更新类型选择
            if (_currentHolder == null)
            {
                // Indexes 0, 1 and 2 must match the combo items whose Tags are None, Cylindroid
                // and Freeform, which the selection handler reads.
                HolderTypeComboBox.SelectedIndex = 0; // None
                HolderSubManagementPanel.Content = null;
            }
            else if (_currentHolder is CylindroidHolder cylindroidHolder)
            {
                HolderTypeComboBox.SelectedIndex = 1; // Cylindroid
                // 重用现有面板或创建新面板
                if (HolderSubManagementPanel.Content is CylindroidHolderPanel existingPanel)
                {
                    // Reusing the panel keeps its single OnHolderChanged subscription, so events
                    // are not forwarded twice.
                    existingPanel.CylindroidHolder = cylindroidHolder;
                }
                else
                {
                    var cylindroidPanel = new CylindroidHolderPanel();
                    cylindroidPanel.CylindroidHolder = cylindroidHolder;
                    // Edits made in the sub-panel surface as this panel's OnHolderChanged.
                    cylindroidPanel.OnHolderChanged += () => OnHolderChanged?.Invoke();
                    HolderSubManagementPanel.Content = cylindroidPanel;
                }
            }
            else if (_currentHolder is FreeformHolder freeformHolder)
            {
                HolderTypeComboBox.SelectedIndex = 2; // Freeform
                // 重用现有面板或创建新面板
                if (HolderSubManagementPanel.Content is FreeformHolderPanel existingPanel)
                {
                    existingPanel.FreeformHolder = freeformHolder;
                }
                else
                {
                    var freeformPanel = new FreeformHolderPanel();
                    freeformPanel.FreeformHolder = freeformHolder;
                    freeformPanel.OnHolderChanged += () => OnHolderChanged?.Invoke();
                    HolderSubManagementPanel.Content = freeformPanel;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown; finally still releases _isUpdating.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// 类型选择改变事件
    /// </summary>
    private void HolderTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by UpdateUI itself.
        if (_isUpdating) return;

        try
        {
            var selectedItem = HolderTypeComboBox.SelectedItem as ComboBoxItem;
            // A missing item or Tag is treated as "None".
            string holderType = selectedItem?.Tag?.ToString() ?? "None";

            // 处理类型切换
            bool holderChanged = false;
            
            // Only switching to a different kind replaces the holder. For example, with a
            // CylindroidHolder current, choosing Cylindroid keeps it and raises no event.
            if (holderType == "None" && _currentHolder != null)
            {
                CurrentHolder = null;
                holderChanged = true;
            }
            else if (holderType == "Cylindroid" && !(_currentHolder is CylindroidHolder))
            {
                // The default profile uses two PairZr points, (0, 10) and (50, 10). Assigning
                // CurrentHolder runs UpdateUI, which builds the matching sub-panel.
                CurrentHolder = new CylindroidHolder
                {
                    Cylindroid = new Hi.Geom.Cylindroid(new[] 
                    { 
                        new Hi.Geom.PairZr(0, 10),
                        new Hi.Geom.PairZr(50, 10)
                    })
                };
                holderChanged = true;
            }
            else if (holderType == "Freeform" && !(_currentHolder is FreeformHolder))
            {
                // 创建一个空的FreeformHolder
                CurrentHolder = new FreeformHolder();
                holderChanged = true;
            }

            // 只有在真正的类型切换时才触发OnHolderChanged事件
            if (holderChanged)
            {
                _currentHolderType = holderType;
                OnHolderChanged?.Invoke();
            }
            else if (_currentHolderType != holderType)
            {
                _currentHolderType = holderType;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 获取资源
    /// </summary>
    private string GetResource(string key)
    {
        try
        {
            // FindResource throws when the key is absent, and the cast throws for a resource that
            // is not a string. Both are caught, and the key itself is returned as the text.
            return (string)Application.Current.FindResource(key);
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
}
