/*
 * Shows the numeric parameters of an APT cutter profile in text boxes and writes user edits back
 * into the profile's Apt object. Assigning AptProfile raises PropertyChanged and refills every box
 * through UpdateUI, which also reveals only the optional rows whose parameter interfaces the Apt
 * implements. Each TextChanged handler parses its own box and, on success, sets one property on
 * the Apt and raises OnProfileChanged. The _isUpdating flag is held true while UpdateUI fills the
 * boxes, so the TextChanged events caused by that refill do not write values back or raise change
 * events.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// APT 轮廓面板
/// </summary>
public partial class AptProfilePanel : UserControl, INotifyPropertyChanged
{
    private AptProfile _aptProfile;
    /// <summary>
    /// True only while UpdateUI runs; every TextChanged handler checks it and returns early, and
    /// UpdateUI itself returns if it is already set.
    /// </summary>
    private bool _isUpdating = false;
    
    /// <summary>
    /// APT 轮廓
    /// </summary>
    public AptProfile AptProfile
    {
        get => _aptProfile;
        set
        {
            // Null is accepted; UpdateUI then blanks all boxes.
            _aptProfile = value;
            OnPropertyChanged(nameof(AptProfile));
            UpdateUI();
        }
    }
    
    /// <summary>
    /// 轮廓变更事件
    /// </summary>
    public event Action? OnProfileChanged;
    
    /// <summary>
    /// 日志记录器
    /// </summary>
    private readonly ILogger<AptProfilePanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<AptProfilePanel>>();

    /// <summary>
    /// Construction only loads the XAML; AptProfile stays null until assigned, and the logger is
    /// resolved from App.ServiceProvider in its field initializer.
    /// </summary>
    public AptProfilePanel()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// 更新 UI 显示
    /// </summary>
    private void UpdateUI()
    {
        if (_isUpdating) return;
        
        try
        {
            _isUpdating = true;
            
            // Covers both a null profile and a profile whose Apt is null; the early return still
            // passes through the finally block, so the flag is cleared.
            if (AptProfile?.Apt == null)
            {
                DiameterTextBox.Text = "";
                LengthOfCutTextBox.Text = "";
                RoundRadiusTextBox.Text = "";
                RoundRingRadiusTextBox.Text = "";
                RoundRingHeightTextBox.Text = "";
                BottomConeAngleTextBox.Text = "";
                TopConeAngleTextBox.Text = "";
                return;
            }
            
            // G4 keeps at most four significant digits, e.g. 0.123456 shows as 0.1235, so the box
            // can show a rounded value while the Apt keeps full precision until that box is
            // edited.
            DiameterTextBox.Text = AptProfile.Apt.Diameter_mm.ToString("G4");
            LengthOfCutTextBox.Text = AptProfile.Apt.FluteHeight_mm.ToString("G4");
            
            UpdateInterfaceSpecificFields();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the finally block resets the flag so a failed
            // refresh does not leave the handlers disabled.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }
    
    /// <summary>
    /// 更新接口特定参数的可见性和值
    /// </summary>
    private void UpdateInterfaceSpecificFields()
    {
        // 隐藏所有特定参数
        // All optional rows are hidden first so rows from a previously shown profile type do not
        // stay visible.
        RoundRadiusGrid.Visibility = Visibility.Collapsed;
        RoundRingRadiusGrid.Visibility = Visibility.Collapsed;
        RoundRingHeightGrid.Visibility = Visibility.Collapsed;
        BottomConeAngleGrid.Visibility = Visibility.Collapsed;
        TopConeAngleGrid.Visibility = Visibility.Collapsed;
        
        // The checks are separate ifs rather than an else-if chain, so an Apt implementing several
        // of these interfaces shows every matching row.
        if (AptProfile.Apt is IAptRc rc)
        {
            RoundRadiusGrid.Visibility = Visibility.Visible;
            RoundRadiusTextBox.Text = rc.Rc_mm.ToString("G4");
        }
        
        if (AptProfile.Apt is IAptRr rr)
        {
            RoundRingRadiusGrid.Visibility = Visibility.Visible;
            RoundRingRadiusTextBox.Text = rr.Rr_mm.ToString("G4");
        }
        
        if (AptProfile.Apt is IAptRz rz)
        {
            RoundRingHeightGrid.Visibility = Visibility.Visible;
            RoundRingHeightTextBox.Text = rz.Rz_mm.ToString("G4");
        }
        
        if (AptProfile.Apt is IAptAlpha alpha)
        {
            BottomConeAngleGrid.Visibility = Visibility.Visible;
            BottomConeAngleTextBox.Text = alpha.Alpha_deg.ToString("G4");
        }
        
        if (AptProfile.Apt is IAptBeta beta)
        {
            TopConeAngleGrid.Visibility = Visibility.Visible;
            TopConeAngleTextBox.Text = beta.Beta_deg.ToString("G4");
        }
    }
    
    /// <summary>
    /// 直径文本框文本变更
    /// </summary>
    private void DiameterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            // TryParse uses the current culture; text that does not parse, such as an empty box or
            // a lone minus sign, leaves the Apt unchanged and raises no event. Each keystroke that
            // forms a number writes at once: typing 12 sets 1, then 12.
            if (double.TryParse(DiameterTextBox.Text, out double diameter))
            {
                AptProfile.Apt.Diameter_mm = diameter;
                // Subscribers are notified after the value is stored, so they read the new value
                // from AptProfile.Apt.
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 圆角半径文本框文本变更
    /// </summary>
    private void RoundRadiusTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            // The type test is repeated here because the box exists for every Apt type; for an Apt
            // without IAptRc, edits are ignored.
            if (AptProfile.Apt is IAptRc rc && double.TryParse(RoundRadiusTextBox.Text, out double radius))
            {
                rc.Rc_mm = radius;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 环形半径文本框文本变更
    /// </summary>
    private void RoundRingRadiusTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            // Same guard and parse-then-write pattern as the other handlers; the value is only
            // stored when the Apt implements IAptRr.
            if (AptProfile.Apt is IAptRr rr && double.TryParse(RoundRingRadiusTextBox.Text, out double radius))
            {
                rr.Rr_mm = radius;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 环形高度文本框文本变更
    /// </summary>
    private void RoundRingHeightTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            if (AptProfile.Apt is IAptRz rz && double.TryParse(RoundRingHeightTextBox.Text, out double ringHeight))
            {
                rz.Rz_mm = ringHeight;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 底部缩口角度文本框文本变更
    /// </summary>
    private void BottomConeAngleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            if (AptProfile.Apt is IAptAlpha alpha && double.TryParse(BottomConeAngleTextBox.Text, out double angle))
            {
                alpha.Alpha_deg = angle;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 顶部缩口角度文本框文本变更
    /// </summary>
    private void TopConeAngleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            if (AptProfile.Apt is IAptBeta beta && double.TryParse(TopConeAngleTextBox.Text, out double angle))
            {
                beta.Beta_deg = angle;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// 切削长度文本框文本变更
    /// </summary>
    private void LengthOfCutTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || AptProfile?.Apt == null) return;
        
        try
        {
            if (double.TryParse(LengthOfCutTextBox.Text, out double lengthOfCut))
            {
                // The length-of-cut box maps to FluteHeight_mm.
                AptProfile.Apt.FluteHeight_mm = lengthOfCut;
                OnProfileChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// Called only from the AptProfile setter.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
