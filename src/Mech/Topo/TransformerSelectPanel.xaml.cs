/*
 * Combo box for choosing a transformer type, plus an editor sub-panel for the chosen transformer.
 * The panel stores no transformer of its own: it reads the host's through GetTransformerFunc and
 * hands a new one over through SetTransformerFunc. InitializeTransformerList builds one item per
 * candidate type, each with a fresh default instance, filters them by ShowNoTransform, ShowNotSet,
 * AllowedTransformerTypes and SelectionFilter, and then calls UpdateUI, which selects the item
 * matching the host's transformer and builds the matching editor. Editors change the transformer
 * in place and report through UpdateByTransformerFunc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Hi.Mech.Topo;

namespace HiNC_2025_win_desktop.Mech.Topo;

/// <summary>
/// TransformerSelectPanel.xaml 的交互逻辑
/// </summary>
public partial class TransformerSelectPanel : UserControl
{
    /// <summary>
    /// 获取变换器的委托，由使用者设置
    /// </summary>
    public Func<ITransformer?>? GetTransformerFunc { get; set; }
    
    /// <summary>
    /// 设置变换器的委托，由使用者设置
    /// </summary>
    public Func<ITransformer, Task>? SetTransformerFunc { get; set; }
    
    /// <summary>
    /// 更新变换器的委托，由使用者设置（如果由面板上的子控件进行更新，则需要使用该委托进行更新）
    /// </summary>
    public Func<Task>? UpdateByTransformerFunc { get; set; }
    
    /// <summary>
    /// 变换器选择过滤器
    /// </summary>
    private Func<ITransformer?, bool>? _selectionFilter;
    /// <summary>
    /// Each setter of SelectionFilter, AllowedTransformerTypes, ShowNoTransform and ShowNotSet
    /// rebuilds the whole list, replacing the default instances in every item.
    /// </summary>
    public Func<ITransformer?, bool>? SelectionFilter
    {
        get => _selectionFilter;
        set
        {
            _selectionFilter = value;
            InitializeTransformerList();
        }
    }
    
    /// <summary>
    /// 允许选择的变换器类型列表，如果为 null 则允许选择所有类型
    /// </summary>
    private List<Type>? _allowedTransformerTypes;
    public List<Type>? AllowedTransformerTypes
    {
        get => _allowedTransformerTypes;
        set
        {
            _allowedTransformerTypes = value;
            InitializeTransformerList();
        }
    }
    
    /// <summary>
    /// 当前变换器，通过 GetTransformerFunc 获取
    /// </summary>
    private ITransformer? Transformer => GetTransformerFunc?.Invoke();
    
    /// <summary>
    /// 面板ID，用于内部控件命名
    /// </summary>
    public string PanelId { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// 变换器类型项
    /// </summary>
    private class TransformerItem
    {
        public string UiName { get; set; }
        public ITransformer? Transformer { get; set; }
        
        public TransformerItem(string resourceKey, ITransformer? transformer)
        {
            // FindResource looks the key up through the application and throws if it is not found;
            // the cast requires the resource to be a string.
            UiName = (string)System.Windows.Application.Current.FindResource(resourceKey);
            Transformer = transformer;
        }
        
        public override string ToString() => UiName;
    }
    
    /// <summary>
    /// Mirrors the combo box contents in the same order; UpdateUI searches this list.
    /// </summary>
    private List<TransformerItem> _transformerItems = new List<TransformerItem>();
    
    private bool _showNoTransform = true;
    /// <summary>
    /// 是否显示 NoTransform 类型，默认为 true
    /// Setting it rebuilds the list.
    /// </summary>
    public bool ShowNoTransform { get => _showNoTransform; set { _showNoTransform = value; InitializeTransformerList(); } }
    
    private bool _showNotSet = true;
    /// <summary>
    /// 是否显示 NotSet 类型，默认为 true
    /// Setting it rebuilds the list.
    /// </summary>
    public bool ShowNotSet { get => _showNotSet; set { _showNotSet = value; InitializeTransformerList(); } }
    
    public TransformerSelectPanel()
    {
        InitializeComponent();
        
        // 初始化变换器列表
        InitializeTransformerList();
    }
    
    /// <summary>
    /// 初始化变换器列表
    /// </summary>
    private void InitializeTransformerList()
    {
        // Order in the combo box: NoTransform, the five other types, then NotSet, whose item holds
        // null.
        var items = new List<TransformerItem>();
        
        // 添加 NoTransform（如果配置允许）
        if (ShowNoTransform)
        {
            items.Add(new TransformerItem("Transformer_NoTransform", new NoTransform()));
        }
        
        // 添加其他变换器类型
        items.AddRange(
        [
            new TransformerItem("Transformer_StaticTranslation", new StaticTranslation()),
            new TransformerItem("Transformer_StaticFreeform", new StaticFreeform()),
            new TransformerItem("Transformer_GeneralTransform", new GeneralTransform()),
            new TransformerItem("Transformer_DynamicTranslation", new DynamicTranslation()),
            new TransformerItem("Transformer_DynamicRotation", new DynamicRotation())
        ]);
        
        // 添加 NotSet 类型（如果配置允许）
        if (ShowNotSet)
        {
            items.Add(new TransformerItem("Transformer_NotSet", null));
        }
        
        // 初始化时应用类型过滤
        if (_allowedTransformerTypes != null && _allowedTransformerTypes.Any())
        {
            // The NotSet item survives the type filter even when the list names no such type, but
            // SelectionFilter below still receives null for it and may drop it.
            items = items.Where(item =>
            {
                // NotSet 类型始终显示
                if (item.Transformer == null)
                    return true;
                    
                // 检查类型是否在允许的列表中
                return _allowedTransformerTypes.Contains(item.Transformer.GetType());
            })
            .ToList();
        }
        
        // Without a filter every item is kept.
        var filter = _selectionFilter ?? ( t => true );
        
        _transformerItems = items
            .Where(item => filter(item.Transformer))
            .ToList();
        // Clearing the items clears the selection; the selection handler ignores the resulting
        // null item. New items are not selected until UpdateUI runs.
        TransformerTypeComboBox.Items.Clear();
        foreach (var item in _transformerItems)
        {
            TransformerTypeComboBox.Items.Add(item);
        }
       
        UpdateUI();
    }
    
    /// <summary>
    /// 更新 UI 显示
    /// </summary>
    public void UpdateUI()
    {
        // Nothing to select when every item was filtered out.
        if (TransformerTypeComboBox.Items.Count == 0 || _transformerItems == null)
            return;

        var currentTransformer = Transformer;
        
        // With no host transformer (also the case in the constructor, before GetTransformerFunc is
        // set) the NotSet item is chosen if shown; the editor area is not refreshed on this path.
        if (currentTransformer == null)
        {
            // NotSet
            var notSetItem = _transformerItems.FirstOrDefault(item => item.Transformer == null);
            if (notSetItem != null)
            {
                TransformerTypeComboBox.SelectedItem = notSetItem;
            }
            return;
        }
        
        // Matching is by exact runtime type; if that type was filtered out, SelectedItem becomes
        // null.
        var selectedItem = _transformerItems.FirstOrDefault(item => 
            item.Transformer?.GetType() == currentTransformer.GetType());
        
        TransformerTypeComboBox.SelectedItem = selectedItem;
        UpdateTransformerPanel();
    }
    
    private async void TransformerTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TransformerTypeComboBox.SelectedItem is TransformerItem item)
        {
            // 检查当前变换器类型是否与新选择的类型相同
            var currentTransformer = Transformer;
            // When the chosen type equals the host's current type, the item adopts the host's
            // instance, so reselecting it keeps the host's settings rather than passing the item's
            // default object. For NotSet both types are null, so this branch also runs.
            if (item.Transformer?.GetType() == currentTransformer?.GetType())
            {
                item.Transformer = currentTransformer;
            }

            
            if (SetTransformerFunc != null)
            {
                // For the NotSet item this passes null.
                await SetTransformerFunc(item.Transformer!);
                // The editor is only rebuilt when a host setter exists.
                UpdateTransformerPanel();
            }
        }
    }
    
    private void UpdateTransformerPanel()
    {
        var transformer = Transformer;
        
        if (transformer == null)
        {
            TransformerContentControl.Content = null;
            return;
        }
        
        UserControl? panel = null;
        
        // NoTransform gets no editor.
        if (transformer is NoTransform)
        {
            TransformerContentControl.Content = null;
            return;
        }
        else if (transformer is StaticTranslation staticTranslation)
        {
            var staticTranslationPanel = new StaticTranslationPanel();
            // Editor ids are derived from this panel's PanelId, which defaults to a new Guid, so
            // editors in different panels get different ids.
            staticTranslationPanel.PanelId = $"StaticTranslationPanel-{PanelId}";
            // The editor reads this same instance through the lambda and reports its edits through
            // the host's update delegate.
            staticTranslationPanel.Initialize(() => staticTranslation, UpdateByTransformerFunc);
            panel = staticTranslationPanel;
        }
        else if (transformer is StaticFreeform staticFreeform)
        {
            var staticFreeformPanel = new StaticFreeformPanel();
            staticFreeformPanel.PanelId = $"StaticFreeformPanel-{PanelId}";
            staticFreeformPanel.Initialize(() => staticFreeform, UpdateByTransformerFunc);
            panel = staticFreeformPanel;
        }
        else if (transformer is GeneralTransform generalTransform)
        {
            var generalTransformPanel = new GeneralTransformPanel();
            generalTransformPanel.PanelId = $"GeneralTransformPanel-{PanelId}";
            generalTransformPanel.Initialize(() => generalTransform, UpdateByTransformerFunc);
            panel = generalTransformPanel;
        }
        else if (transformer is DynamicTranslation dynamicTranslation)
        {
            var dynamicTranslationPanel = new DynamicTranslationPanel();
            dynamicTranslationPanel.PanelId = $"DynamicTranslationPanel-{PanelId}";
            dynamicTranslationPanel.Initialize(() => dynamicTranslation, UpdateByTransformerFunc);
            panel = dynamicTranslationPanel;
        }
        else if (transformer is DynamicRotation dynamicRotation)
        {
            var dynamicRotationPanel = new DynamicRotationPanel();
            dynamicRotationPanel.PanelId = $"DynamicRotationPanel-{PanelId}";
            dynamicRotationPanel.Initialize(() => dynamicRotation, UpdateByTransformerFunc);
            panel = dynamicRotationPanel;
        }
        
        // A new editor is created on every call; for an unmatched type panel stays null and the
        // area is cleared.
        TransformerContentControl.Content = panel;
    }
}
