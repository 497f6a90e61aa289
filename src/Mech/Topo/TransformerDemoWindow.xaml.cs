/*
 * Window that hosts a TransformerSelectPanel and prints a text summary of the transformer chosen
 * in it. The window owns the current transformer in _transformer, starting as NoTransform, and
 * gives the panel three delegates to read it, replace it, and report edits made in place; every
 * route ends in UpdateTransformerInfo, which writes the type name, the GetMat matrix, and extra
 * fields for four known transformer types.
 */
using System.Threading.Tasks;
using System.Windows;
using Hi.Mech.Topo;
using HiNC_2025_win_desktop.Common;

namespace HiNC_2025_win_desktop.Mech.Topo;

/// <summary>
/// TransformerDemoWindow.xaml 的交互逻辑
/// </summary>
public partial class TransformerDemoWindow : Window
{
    private ITransformer? _transformer;
    
    public TransformerDemoWindow()
    {
        InitializeComponent();
        this.HideOnClose();
        
        // 初始化时创建默认变换器
        _transformer = new NoTransform();
        
        // 设置 TransformerSelectPanel 的委托
        TransformerSelectPanel.GetTransformerFunc = () => _transformer;
        // The delegates are set before the panel's UpdateUI, since that call reads the transformer
        // through GetTransformerFunc.
        TransformerSelectPanel.SetTransformerFunc = SetTransformer;
        TransformerSelectPanel.UpdateByTransformerFunc = UpdateTransformer;
        
        // 初始化 UI
        TransformerSelectPanel.UpdateUI();
        UpdateTransformerInfo();
    }
    
    private async Task SetTransformer(ITransformer transformer)
    {
        _transformer = transformer;
        await UpdateTransformer();
    }
    
    private async Task UpdateTransformer()
    {
        UpdateTransformerInfo();
        // The delegate type needs a Task; the work here is synchronous.
        await Task.CompletedTask;
    }
    
    private void UpdateTransformerInfo()
    {
        if (_transformer == null)
        {
            TransformerInfoTextBlock.Text = "未设置变换器";
            return;
        }
        
        var matrix = _transformer.GetMat();
        // Only the four types below add fields; any other type, such as NoTransform or
        // StaticFreeform, shows just its name and matrix.
        var info = $"变换器类型: {_transformer.GetType().Name}\n\n";
        info += $"变换矩阵:\n{matrix}";
        
        // 如果是具体的变换器类型，显示更多信息
        if (_transformer is StaticTranslation st)
        {
            info += $"\n\n平移向量: {st.Trans}";
        }
        else if (_transformer is GeneralTransform gt)
        {
            info += $"\n\n缩放: {gt.Scale}";
            info += $"\n旋转轴: {gt.Rotation.Axis}";
            info += $"\n旋转角度: {gt.Rotation.Angle_deg} 度";
            info += $"\n旋转枢轴: {gt.Rotation.Pivot}";
            info += $"\n平移向量: {gt.Translation.Trans}";
        }
        else if (_transformer is DynamicTranslation dt)
        {
            info += $"\n\n步长: {dt.Step}";
        }
        else if (_transformer is DynamicRotation dr)
        {
            info += $"\n\n旋转轴: {dr.Axis}";
            info += $"\n旋转枢轴: {dr.Pivot}";
            info += $"\n旋转角度: {dr.Angle_deg} 度";
        }
        
        TransformerInfoTextBlock.Text = info;
    }
    
    private async void ResetTransformer_Click(object sender, RoutedEventArgs e)
    {
        _transformer = new NoTransform();
        TransformerSelectPanel.GetTransformerFunc = () => _transformer;
        // UpdateUI selects the combo item of matching type; the panel's selection handler then
        // keeps this same instance because the types match.
        TransformerSelectPanel.UpdateUI();
        await UpdateTransformer();
    }
}
