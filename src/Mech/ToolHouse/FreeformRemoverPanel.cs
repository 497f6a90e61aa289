/*
 * Edits a FreeformRemover in a WPF control. It copies the remover's flags, name and notes into
 * check boxes and text boxes, and writes user edits back to the remover, raising OnRemoverChanged
 * after each change. The constructor gives two geometry panels and a transformer selection panel
 * getter and setter delegates. These read FreeformRemover when they are called, so they always act
 * on whichever remover is current. While UpdateUI pushes values into the controls it holds the
 * shared _isUpdating flag. That stops the change handlers and delegates fired by the refresh from
 * writing values back or raising the event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Hi.HiNcKits;
using Hi.Machining;
using HiNC_2025_win_desktop.Common;
using HiNC_2025_win_desktop.Geom;
using HiNC_2025_win_desktop.Mech.Topo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// 自由曲线去除构造器管理面板
/// </summary>
public partial class FreeformRemoverPanel : UserControl, INotifyPropertyChanged
{
    private readonly ILogger<FreeformRemoverPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<FreeformRemoverPanel>>();
    private FreeformRemover? _freeformRemover;
    /// <summary>
    /// True only inside UpdateUI. Every write-back path checks this flag first, so control events
    /// fired by programmatic assignments don't rewrite the same values into the remover or raise
    /// OnRemoverChanged.
    /// </summary>
    private bool _isUpdating = false;

    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// 自由曲线去除构造器变化事件
    /// </summary>
    public event Action? OnRemoverChanged;

    private string? _baseDirectory;
    /// <summary>
    /// 基础目录; a value set after construction is passed on to the geometry panels.
    /// </summary>
    public string? BaseDirectory
    {
        get => _baseDirectory;
        set
        {
            // There is no equality check, so each assignment is forwarded to both geometry panels,
            // even when the value is unchanged.
            _baseDirectory = value;
            StrutGeomControl.BaseDirectory = value;
            ShaperGeomControl.BaseDirectory = value;
        }
    }
    /// <summary>
    /// 用户服务
    /// </summary>
    private UserService UserService { get; set; }

    /// <summary>
    /// 当前自由曲线去除构造器（完全包装属性）
    /// </summary>
    public FreeformRemover? FreeformRemover
    {
        get => _freeformRemover;
        set
        {
            // There is no equality check, so reassigning the same instance still raises
            // PropertyChanged and refreshes every control from the remover.
            _freeformRemover = value;
            OnPropertyChanged(nameof(FreeformRemover));
            UpdateUI();
        }
    }

    public FreeformRemoverPanel()
    {
        UserService = App.ServiceProvider.GetRequiredService<UserService>();
        InitializeComponent();
        // Runs before BaseDirectory can be assigned by the caller, so the geometry panels receive
        // null here; the BaseDirectory setter forwards later values.
        InitializeComponents();
    }

    /// <summary>
    /// 初始化组件
    /// </summary>
    private void InitializeComponents()
    {
        // 初始化杆件几何管理面板
        StrutGeomControl.BaseDirectory = BaseDirectory;
        // The lambda reads FreeformRemover when it is invoked, not when it is built. The 'as' cast
        // yields null when there is no remover or when the geometry is not an IStlSource.
        StrutGeomControl.GetterFunc = () => FreeformRemover?.StrutGeom as Hi.Geom.IStlSource;
        StrutGeomControl.SetterFunc = async (geom) =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                // This is a hard cast, unlike the getter's 'as'. A geometry that does not
                // implement IGetStl raises InvalidCastException out of this delegate.
                FreeformRemover.StrutGeom = (Hi.Geom.IGetStl)geom;
                // 清除Remover的缓存，确保使用新的几何图形
                FreeformRemover.ClearCache();
                OnRemoverChanged?.Invoke();
            }
            // The body runs synchronously; awaiting an already completed task only gives the async
            // lambda its Task result.
            await Task.CompletedTask;
        };
        // Runs when the geometry's content changed but the object was kept, so the cache is
        // cleared and listeners are told, without reassigning StrutGeom.
        StrutGeomControl.UpdateByContentFunc = async () =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                FreeformRemover.ClearCache();
                OnRemoverChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
        
        // 初始化移刀者几何管理面板
        ShaperGeomControl.BaseDirectory = BaseDirectory;
        ShaperGeomControl.GetterFunc = () => FreeformRemover?.ShaperGeom as Hi.Geom.IStlSource;
        ShaperGeomControl.SetterFunc = async (geom) =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                FreeformRemover.ShaperGeom = (Hi.Geom.IGetStl)geom;
                // 清除Remover的缓存，确保使用新的几何图形
                FreeformRemover.ClearCache();
                OnRemoverChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
        ShaperGeomControl.UpdateByContentFunc = async () =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                FreeformRemover.ClearCache();
                OnRemoverChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
        
        // 初始化变换选择面板
        TransformerSelectPanel.GetTransformerFunc = () => FreeformRemover?.GeomToHolderTransformer;
        // Unlike the geometry setters, this does not clear the remover's cache after the
        // transformer is replaced.
        TransformerSelectPanel.SetTransformerFunc = async (transformer) =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                FreeformRemover.GeomToHolderTransformer = transformer;
                OnRemoverChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
        // Only notifies listeners; nothing on the remover is modified here.
        TransformerSelectPanel.UpdateByTransformerFunc = async () =>
        {
            if (!_isUpdating && FreeformRemover != null)
            {
                OnRemoverChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
    }

    /// <summary>
    /// 更新UI显示
    /// </summary>
    private void UpdateUI()
    {
        // Stops reentry if a control or sub-panel refresh leads back into UpdateUI.
        if (_isUpdating) return;

        try
        {
            _isUpdating = true;

            if (FreeformRemover != null)
            {
                // Any change handlers these assignments trigger return early because _isUpdating
                // is already true.
                IsSpinningCutterCheckBox.IsChecked = FreeformRemover.IsSpinningCutter;
                KeepHolderBuckleOnTopCheckBox.IsChecked = FreeformRemover.KeepHolderBuckleOnTop;
                // The sub-panels re-query through their GetterFunc delegates, so they pick up the
                // newly assigned remover.
                StrutGeomControl.UpdateUI();
                ShaperGeomControl.UpdateUI();
                // 根据 KeepHolderBuckleOnTop 的值控制变换选择面板的显示/隐藏
                TransformerPanelBorder.Visibility = FreeformRemover.KeepHolderBuckleOnTop 
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
                // The transformer panel is refreshed even while its border is collapsed, so it is
                // current when it is shown.
                TransformerSelectPanel.UpdateUI();
                NameTextBox.Text = FreeformRemover.Name ?? string.Empty;
                AbstractNoteTextBox.Text = FreeformRemover.AbstractNote ?? string.Empty;
                NoteTextBox.Text = FreeformRemover.Note ?? string.Empty;
            }
            else
            {
                // With no remover, the controls are reset to defaults, and the sub-panel getters
                // return null.
                IsSpinningCutterCheckBox.IsChecked = false;
                KeepHolderBuckleOnTopCheckBox.IsChecked = false;
                StrutGeomControl.UpdateUI();
                ShaperGeomControl.UpdateUI();
                // 没有FreeformRemover时，隐藏变换选择面板
                TransformerPanelBorder.Visibility = Visibility.Collapsed;
                TransformerSelectPanel.UpdateUI();
                NameTextBox.Text = string.Empty;
                AbstractNoteTextBox.Text = string.Empty;
                NoteTextBox.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown. The finally block still clears _isUpdating, so
            // a failed refresh doesn't leave the panel ignoring later edits.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }


    /// <summary>
    /// 是否为旋转刀具复选框变更事件
    /// </summary>
    private void IsSpinningCutterCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || FreeformRemover == null) return;

        try
        {
            // IsChecked is a nullable bool; comparing with true maps the indeterminate state
            // (null) to false.
            FreeformRemover.IsSpinningCutter = IsSpinningCutterCheckBox.IsChecked == true;
            OnRemoverChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }


    /// <summary>
    /// KeepHolderBuckleOnTop复选框变更事件
    /// </summary>
    private void KeepHolderBuckleOnTopCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || FreeformRemover == null) return;

        try
        {
            // UpdateUI does not run on user edits, so the transformer panel's visibility has to be
            // switched here as well.
            FreeformRemover.KeepHolderBuckleOnTop = KeepHolderBuckleOnTopCheckBox.IsChecked == true;
            // 根据 KeepHolderBuckleOnTop 的值控制变换选择面板的显示/隐藏
            TransformerPanelBorder.Visibility = FreeformRemover.KeepHolderBuckleOnTop 
                ? Visibility.Visible 
                : Visibility.Collapsed;
            OnRemoverChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 名称文本框变更事件
    /// </summary>
    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || FreeformRemover == null) return;

        try
        {
            // Runs on every text change, so each keystroke writes the name and raises
            // OnRemoverChanged.
            FreeformRemover.Name = NameTextBox.Text;
            OnRemoverChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 备注文本框变更事件
    /// </summary>
    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || FreeformRemover == null) return;

        try
        {
            // Like the name box, every keystroke writes Note through and raises OnRemoverChanged.
            FreeformRemover.Note = NoteTextBox.Text;
            OnRemoverChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
