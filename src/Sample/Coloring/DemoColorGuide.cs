/*
 * Supplies step colors for a machining project: GetRgbWithPriority maps each step to an RGB color
 * and a priority, and GetRgb returns only the color. The static constructor registers an XML
 * factory under XName, so a saved empty element rebuilds the guide. DemoStepColoring hooks project
 * changes so that each newly set project gets this guide added once and selected.
 */
using Hi.Coloring;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using HiMech.Mechanism;
using HiMech.MechCom;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Sample.Coloring;

/// <summary>
/// 演示用颜色建议者。
/// </summary>
public class DemoColorGuide : IColorGuide, IMakeXmlSource, IGetColorGuide
{
    /// <summary>
    /// 当前的注册名称正是原本注册名称（不可修改）。
    /// </summary>
    public static string XName => nameof(DemoColorGuide);

    #region 静态初始化器

    /// <summary>
    /// A static constructor runs once, before the type is first used, so the factory entry is added
    /// a single time.
    /// </summary>
    static DemoColorGuide()
    {
        XFactory.Regs.Add(XName, (xml, baseDirectory, relFile, progress, res) =>
            new DemoColorGuide(xml));
    }

    #endregion


    #region 构造函数

    /// <summary>
    /// 通用构造函数，需要兼容界面编辑操作。
    /// </summary>
    public DemoColorGuide(XElement src)
    {
        // 无需什么信息
    }

    /// <summary>
    /// 生成类的XML描述。
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory,
        string relFile,
        bool exhibitionOnly)
    {
        // The guide holds no settings, so an empty element is enough; the XElement constructor
        // ignores its contents.
        return new XElement(XName);
    }

    /// <summary>
    /// 默认构造函数。
    /// </summary>
    public DemoColorGuide()
    {
    }

    #endregion

    #region IGetColorGuide 成员

    public IColorGuide GetColorGuide()
    {
        return this;
    }

    #endregion

    public Vec3d GetRgb(object step)
    {
        GetRgbWithPriority(step, out Vec3d rgb,
            out double attachmentPriority);

        return rgb;
    }
    /// <summary>
    /// The checks run in order and the first match wins: a step with a 1.6 stress ratio and a 25000
    /// feedrate is red at 1.5, not magenta.
    /// </summary>
    public void GetRgbWithPriority(object step, out Vec3d rgb, out double attachmentPriority)
    {
        if (step is not MachiningStep machiningStep)
        {
            attachmentPriority = 1;

            rgb = ColorUtil.ExceptionRed;
        }
        else
        {
            // Only null counts as no collision, so an empty collision list still marks the step.
            if (machiningStep.CollidedKeyPairs != null)
            {
                attachmentPriority = 2;

                rgb = new Vec3d(1, 0, 0.2);
            }
            else if (machiningStep.YieldingStressRatio > 1.5
                || machiningStep.MaxSpindlePowerRatio > 1.5
                || machiningStep.MaxSpindleTorqueRatio > 1.5
                || machiningStep.ThermalYieldRatio > 1.5)
            {
                // The ratio tests are strict, so a ratio of exactly 1.5 is not flagged.
                attachmentPriority = 1.5;

                rgb = new Vec3d(1.0, 0, 0);
            }
            else if (machiningStep.Feedrate_mmdmin >= 20000)
            {
                attachmentPriority = 0.8;

                rgb = new Vec3d(1, 0, 1);
            }
            else if (!machiningStep.IsTouched)
            {
                // Untouched steps turn yellow only when none of the earlier conditions apply.
                attachmentPriority = 0.9;

                rgb = new Vec3d(1, 1, 0);
            }
            else
            {
                attachmentPriority = 0.5;

                rgb = new Vec3d(0, 1, 0);
            }
        }      
    }

    /// <summary>
    /// 测试代码。
    /// </summary>
    internal static void DemoStepColoring(LocalProjectService localProjectService)
    {
        localProjectService.MachiningProjectChanged += LocalProjectService_MachiningProjectChanged;
    }

    /// <summary>
    /// 项目切换时加入并选中演示颜色建议者。
    /// </summary>
    private static void LocalProjectService_MachiningProjectChanged(MachiningProject project, string projectPath)
    {
        // 增加颜色建议者，这是一个示范程序。        
        if (!project.DictionaryColorGuide.KeyToColorGuide.TryGetValue(nameof(DemoColorGuide), out _))
        {
            // An existing guide under this key is kept, not replaced.
            project.DictionaryColorGuide.KeyToColorGuide[nameof(DemoColorGuide)] = new DemoColorGuide();
        }        

        // The guide is selected again on every project change, replacing any earlier selection.
        project.DictionaryColorGuide.SelectedKey = nameof(DemoColorGuide);        
    }
}
