/*
 * Shows the properties of the machining step at the current cutter-location selection as rows of
 * name, formatted value and tooltip. The panel resolves its user and project services from the
 * application's service provider and listens to the ClStrip's PosSelected event while loaded. On
 * each selection it re-reads the selected position, stores its MachiningStep and rebuilds the
 * whole row list on the UI thread. Which properties appear, and in what order, comes from
 * UserService.DisplayedStepPresentAccessList, whose entries supply the value getter, format
 * string, unit and names. Names are localized through a ResourceManager over MachiningStep's
 * resources, and sup tags in units become superscript runs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Hi.CutterLocations.ClStrips;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.MachiningSteps.Kits;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Play;

public partial class SelectedStepInfoPanel : UserControl
{
    /// <summary>
    /// Resolved from the application-wide provider when the panel is created, so
    /// App.ServiceProvider must be built first; GetRequiredService throws if no logger is
    /// registered.
    /// </summary>
    private readonly ILogger<SelectedStepInfoPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<SelectedStepInfoPanel>>();
    public UserService UserService { get; }
    private LocalProjectService MachiningProjectService { get; }
    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;

    public SelectedStepInfoPanel()
    {
        UserService = App.ServiceProvider.GetRequiredService<UserService>();
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

        InitializeComponent();

        // 初始化資源管理器
        try
        {
            // The resource base name is MachiningStep's full type name in its own assembly. If
            // creating the manager throws, the field stays null and every label falls back to the
            // attribute's own name.
            _resourceManager = new System.Resources.ResourceManager(
                typeof(Hi.MachiningSteps.MachiningStep).FullName,
                typeof(Hi.MachiningSteps.MachiningStep).Assembly
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }

        // The selection event is subscribed only on Loaded, but the constructor fills the rows
        // once right away, so the panel is never blank before loading.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Initial update
        UpdateCurrentStep();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription when Loaded fires more than once, as
        // WPF does each time the panel is re-attached to a tree.
        MachiningProjectService.ClStrip.PosSelected -= OnStepSelected;
        MachiningProjectService.ClStrip.PosSelected += OnStepSelected;
        UpdateCurrentStep();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Dropping the handler on unload stops the ClStrip from calling into, and keeping alive, a
        // panel that is out of the tree.
        MachiningProjectService.ClStrip.PosSelected -= OnStepSelected;
    }

    /// <summary>
    /// The ClStripPos argument goes unused. UpdateCurrentStep re-reads the selection from the
    /// ClStrip, so events and the initial fill share one path.
    /// </summary>
    private void OnStepSelected(object? sender, ClStripPos e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the raising thread waits until the UI thread has rebuilt
            // the rows.
            Dispatcher.Invoke(() => OnStepSelected(sender, e));
            return;
        }
        UpdateCurrentStep();
    }

    /// <summary>
    /// Written only by UpdateCurrentStep. Null means nothing is selected or the selected position
    /// carries no step, and both cases show the no-step rows.
    /// </summary>
    private MachiningStep? _currentStep;
    private System.Resources.ResourceManager? _resourceManager;

    /// <summary>
    /// 更新目前選中的加工步驟
    /// </summary>
    private void UpdateCurrentStep()
    {
        // Each of the three update methods re-dispatches itself to the UI thread, so any of them
        // may be called from a background thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(UpdateCurrentStep);
            return;
        }

        // 從 PosSelected 事件獲取 ClStripPos，然後取得對應的 MachiningStep
        var selectedPos = MachiningProjectService?.ClStrip?.GetSelectedPos();
        _currentStep = selectedPos?.MachiningStep;
        UpdateStepProperties();
    }

    /// <summary>
    /// 更新步驟屬性顯示
    /// </summary>
    private void UpdateStepProperties()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(UpdateStepProperties);
            return;
        }

        // 清除現有使用者介面
        StepPropertiesPanel.Items.Clear();
        // The rows are cleared and the separate no-step message hidden before any check, so a
        // missing access list leaves an empty panel rather than stale rows.
        NoStepSelectedMessage.Visibility = Visibility.Collapsed;

        // 檢查資料來源是否有效
        if (UserService == null || UserService.DisplayedStepPresentAccessList == null)
            return; // 直接退出，不處理

        // 如果沒有步驟被選中，顯示"狀態：尚未選取步驟"
        if (_currentStep == null)
        {
            // With no step, a status row goes first, and the loop below still adds every
            // configured property with an N/A value.
            var statusItem = new StepProperty
            {
                PropertyName = (string)FindResource("SelectedStepInfo_Status") ?? "Status",
                PropertyValue = new TextBlock
                {
                    Text = (string)FindResource("SelectedStepInfo_NoStepSelected") ?? "No step selected",
                    FontStyle = FontStyles.Italic,
                    Foreground = System.Windows.Media.Brushes.Gray
                },
                PropertyTooltip = ""
            };
            StepPropertiesPanel.Items.Add(statusItem);
        }
        
        // 只顯示在 DisplayedStepPresentAccessList 中的屬性
        // 使用 UserService.DisplayedStepPresentAccessList 中的 Key 作為順序來源
        foreach (var displayedPropEntry in UserService.DisplayedStepPresentAccessList)
        {
            var propertyName = displayedPropEntry.Key;
            var presentAccess = displayedPropEntry.Value;
            
            // Entries without a Present attribute are skipped because their format, unit and names
            // all come from it.
            if (presentAccess == null || presentAccess.Present == null) continue;
            
            try
            {
                var presentAttr = presentAccess.Present;
                
                // 直接使用快取的 GetValueFunc 取得屬性值（性能優化）
                object? value = null;
                if (_currentStep != null)
                {
                    value = presentAccess.GetValueFunc?.Invoke(_currentStep);
                }

                // 格式化值
                string valueString = (string)FindResource("SelectedStepInfo_NA");
                if (value != null)
                {
                    // The attribute's format string is spliced into a composite format item. For
                    // example, F3 gives {0:F3}, which turns 1.5 into 1.500; if the value rejects
                    // the format, ToString is used instead.
                    try
                    {
                        // 先將值格式化為字串
                        valueString = String.Format($"{{0:{presentAttr.DataFormatString}}}", value);
                    }
                    catch
                    {
                        valueString = value.ToString() ?? (string)FindResource("SelectedStepInfo_NA");
                    }
                }

                if (_currentStep == null)
                {
                    // With no step, an entry keyed Status is skipped so it does not repeat the
                    // status row added above.
                    if (propertyName == "Status")
                        continue;
                }

                // 取得本地化的屬性名稱
                var localizedPropertyName = GetLocalizedPropertyName(
                    presentAttr.Name ?? propertyName, 
                    presentAttr.ShortName ?? presentAttr.Name ?? propertyName);

                // A value equal to the N/A text gets the N/A block, italic gray without a step and
                // plain black when the step has no value. A value with a unit goes through
                // ConvertHtmlToTextBlock untrimmed, so 1.500 with unit mm stays 1.500 mm. Without
                // a unit, trailing zeros go, so 1.500 becomes 1.5 and 2.000 becomes 2. The label
                // looks up Name, then the short name, and shows the raw short name if neither is
                // found; the tooltip looks up only Name.
                var property = new StepProperty
                {
                    PropertyName = localizedPropertyName, // 顯示本地化名稱
                    PropertyValue = valueString != (string)FindResource("SelectedStepInfo_NA")
                        ? !string.IsNullOrEmpty(presentAttr.TailUnitString)
                            ? ConvertHtmlToTextBlock((valueString + " " + presentAttr.TailUnitString).Trim()) 
                            // Trailing zeros are trimmed only from a plain decimal number.
                            : new TextBlock { Text = valueString.Contains('.') && double.TryParse(valueString, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out _) ? valueString.TrimEnd('0').TrimEnd('.') : valueString }
                        : new TextBlock { 
                            Text = (string)FindResource("SelectedStepInfo_NA"),
                            FontStyle = _currentStep == null ? FontStyles.Italic : FontStyles.Normal,
                            Foreground = _currentStep == null ? Brushes.Gray : Brushes.Black
                        },
                    PropertyTooltip = string.Format((string)FindResource("SelectedStepInfo_PropertyTooltip"), 
                        GetLocalizedPropertyName(presentAttr.Name ?? propertyName, presentAttr.Name ?? propertyName), 
                        propertyName)
                };

                StepPropertiesPanel.Items.Add(property);
            }
            catch (Exception ex)
            {
                // 即使出現異常也加入基本屬性
                var errorProperty = new StepProperty
                {
                    PropertyName = propertyName,
                    PropertyValue = FormatPropertyValue(string.Format((string)FindResource("SelectedStepInfo_Error"), ex.Message), null),
                    PropertyTooltip = string.Format((string)FindResource("SelectedStepInfo_PropertyTooltip"), propertyName, propertyName)
                };
                // A failing getter or format still yields a row, showing the raw key and the error
                // text, so the entry is not silently dropped.
                StepPropertiesPanel.Items.Add(errorProperty);
            }
        }
    }

    /// <summary>
    /// 取得本地化的屬性名稱
    /// </summary>
    private string GetLocalizedPropertyName(string? propertyName, string defaultName)
    {
        // Lookup order is propertyName, then defaultName, then defaultName unlocalized. For a Name
        // with no resource entry and a short name that has one, the short name's translation is
        // returned.
        if (_resourceManager == null)
            return defaultName;

        try
        {
            // 嘗試從資源中取得本地化名稱
            var localizedName = _resourceManager.GetString(propertyName, System.Globalization.CultureInfo.CurrentUICulture);
            if (string.IsNullOrEmpty(localizedName))
            {
                // 如果找不到特定屬性的本地化名稱，嘗試用預設名稱
                localizedName = _resourceManager.GetString(defaultName, System.Globalization.CultureInfo.CurrentUICulture);
            }
            
            return string.IsNullOrEmpty(localizedName) ? defaultName : localizedName;
        }
        catch
        {
            // GetString exceptions, such as for a null name or missing resources, end in the
            // default name too.
            return defaultName;
        }
    }

    /// <summary>
    /// 格式化屬性值顯示
    /// </summary>
    private TextBlock FormatPropertyValue(string valueText, string? unit)
    {
        // Used only for error rows, which pass no unit. Text that parses as a double is rounded to
        // at most three decimals, so 3.14159 shows as 3.142 and 2.0 as 2.
        var valueBlock = new TextBlock();
        
        // 處理數值格式
        if (double.TryParse(valueText, out double numValue))
        {
            // 最多保留三位小數
            valueBlock.Inlines.Add(new Run(numValue.ToString("0.###")));
        }
        else
        {
            valueBlock.Inlines.Add(new Run(valueText));
        }
        
        // 添加單位
        if (!string.IsNullOrEmpty(unit))
        {
            // A given unit becomes a separate gray run in parentheses after a space, as in 5 (mm).
            valueBlock.Inlines.Add(new Run(" "));
            valueBlock.Inlines.Add(new Run($"({unit})") { Foreground = Brushes.Gray });
        }
        
        return valueBlock;
    }

    /// <summary>
    /// 將包含 HTML 標籤的字串轉換為 TextBlock，處理 sup 標籤
    /// </summary>
    /// <param name="text">包含 HTML 標籤的字串</param>
    /// <returns>轉換後的 TextBlock</returns>
    private TextBlock ConvertHtmlToTextBlock(string text)
    {
        var textBlock = new TextBlock();
        // Splitting on both tags makes the odd indices the text between <sup> and </sup>. For
        // example, mm<sup>2</sup> gives mm, 2 and an empty string, and index 1 becomes
        // superscript.
        var parts = text.Split(new[] { "<sup>", "</sup>" }, StringSplitOptions.None);
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty pieces are skipped but still counted, so the odd/even parity stays aligned
            // with the tags even when a tag starts or ends the text.
            if (!string.IsNullOrEmpty(parts[i]))
            {
                var run = new Run(parts[i]);
                if (i % 2 == 1)
                {
                    // 在 <sup> 和 </sup> 之間的內容應用上標樣式
                    run.BaselineAlignment = BaselineAlignment.Superscript;
                    run.FontSize = textBlock.FontSize * 0.8;
                    run.Foreground = System.Windows.Media.Brushes.Gray;
                }
                textBlock.Inlines.Add(run);
            }
        }
        return textBlock;
    }

    /// <summary>
    /// Row model added directly to StepPropertiesPanel.Items; PropertyValue holds a TextBlock built
    /// by the methods above rather than a raw value.
    /// </summary>
    public class StepProperty
    {
        public string PropertyName { get; set; } = string.Empty;
        public object PropertyValue { get; set; }
        public string PropertyTooltip { get; set; } = string.Empty;
    }
}
