/*
 * Binds a StaticTranslation, reached through a getter delegate, to a single translation
 * sub-control that receives the same optional async callback.
 */
using Hi.Geom;
using Hi.Mech.Mechs;
using Hi.Mech.Topo;
using System;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Topo
{
  public partial class StaticTranslationPanel : UserControl
  {
    private Func<StaticTranslation> _getStaticTranslationFunc;
    private Func<System.Threading.Tasks.Task> _updateByTransformFunc;

    // 公共属性访问函数
    public Func<StaticTranslation> GetStaticTranslationFunc
    {
      get => _getStaticTranslationFunc;
      private set => _getStaticTranslationFunc = value;
    }

    public Func<System.Threading.Tasks.Task> UpdateByTransformFunc
    {
      get => _updateByTransformFunc;
      private set => _updateByTransformFunc = value;
    }

    /// <summary>
    /// Invoked anew on each read, and null while no getter has been given.
    /// </summary>
    private StaticTranslation StaticTranslation => _getStaticTranslationFunc?.Invoke();
    public string PanelId { get; set; } = Guid.NewGuid().ToString();
    public StaticTranslationPanel()
    {
      InitializeComponent();
    }

    public void Initialize(Func<StaticTranslation> getStaticTranslationFunc, Func<System.Threading.Tasks.Task> updateByTransformFunc = null)
    {

      _updateByTransformFunc = updateByTransformFunc;
      _getStaticTranslationFunc = getStaticTranslationFunc;

      UpdateUI();
    }



    /// <summary>
    /// Unlike the other panels, this one has no null check and no _isUpdating flag. The sub-control
    /// is always wired, and its getter lambda returns null when there is no translation.
    /// </summary>
    private void UpdateUI()
    {
      // 更新平移向量控件
      TranslationControl.GetterFunc = () => StaticTranslation?.Trans;
      TranslationControl.UpdateByContentFunc = UpdateByTransformFunc;
      TranslationControl.UpdateUI();
    }
  }
}
