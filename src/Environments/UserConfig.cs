/*
 * Holds the user-adjustable settings (the player panel toggles, language, test flags, graphic
 * cache sizes, step columns and editor display settings) and round-trips them through XML. Each
 * Reg adds a generator to an XFactory under the class's XName, and that generator builds an
 * instance from an element. Each XElement constructor reads child elements by name and leaves the
 * property default in place when a child is absent. MakeXmlSource writes the same names back,
 * nesting PlayerDivConfig inside UserConfig. GraphicCacheMb has no field on the instance; it reads
 * and writes CubeTree.DispCacheMb, so loading a UserConfig can change that value.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace HiNC_2025_win_desktop.Environments
{
    /// <summary>
    /// 播放器分区配置
    /// </summary>
    public class PlayerDivConfig : IMakeXmlSource
    {
        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="factory"></param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to XFactory.Default, so a call with no argument registers
            // globally.
            if (factory == null)
                factory = XFactory.Default;

            // TryAdd keeps an existing generator under the same name, so calling Reg twice does
            // not replace the first registration. The lambda uses only the element and ignores the
            // other arguments.
            factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => {
                return new PlayerDivConfig(xml);
            });
        }

        /// <summary>
        /// XML元素名
        /// </summary>
        public static string XName => "PlayerDivConfig";

        /// <summary>
        /// 步序条符号可用性图
        /// </summary>
        public bool EnableStripAvailabilityChart { get; set; } = false;
        /// <summary>
        /// 步序粗糙度带
        /// </summary>
        public bool EnableStripRoughnessChart { get; set; } = false;

        /// <summary>
        /// 色号-时间图
        /// </summary>
        public bool ColorIndexTimeChart { get; set; } = false;

        /// <summary>
        /// 力的周期性波动支持
        /// </summary>
        public bool ForceCycleLineDiv { get; set; } = false;

        /// <summary>
        /// 模拟轴扭矩周期性波动支持
        /// </summary>
        public bool SimSpindleMomentCycleLineDiv { get; set; } = false;

        /// <summary>
        /// 传感器轴扭矩周期性波动支持
        /// </summary>
        public bool SensorSpindleMomentCycleLineDiv { get; set; } = false;

        /// <summary>
        /// 测力仪力的周期性波动支持
        /// </summary>
        public bool DynamometerForceCycleLineDiv { get; set; } = false;

        /// <summary>
        /// 启用步序分布图
        /// </summary>
        public bool EnableStepDiv { get; set; } = true;

        /// <summary>
        /// 启用消息表
        /// </summary>
        public bool MessageTable { get; set; } = true;

        /// <summary>
        /// 显示细节分区0（一般只有步序表，振动和负荷）
        /// </summary>
        public bool EnableDetailDiv0 { get; set; } = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PlayerDivConfig() { }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="src"></param>
        public PlayerDivConfig(XElement src)
        {
            // A null element yields an instance with every default, the same as the parameterless
            // constructor.
            if (src == null)
                return;

            // When the child is missing, the ?. chain stops and the default stays. When it is
            // present, XmlConvert.ToBoolean accepts "true", "false", "1" or "0" and throws
            // FormatException for other text, such as "True" or "yes".
            src.Element("EnableStripAvailabilityChart")?.Value?.SelfInvoke(v => EnableStripAvailabilityChart = XmlConvert.ToBoolean(v));
            src.Element("EnableStripRoughnessChart")?.Value?.SelfInvoke(v => EnableStripRoughnessChart = XmlConvert.ToBoolean(v));
            src.Element("ColorIndexTimeChart")?.Value?.SelfInvoke(v => ColorIndexTimeChart = XmlConvert.ToBoolean(v));
            src.Element("ForceCycleLineDiv")?.Value?.SelfInvoke(v => ForceCycleLineDiv = XmlConvert.ToBoolean(v));
            src.Element("SimSpindleMomentCycleLineDiv")?.Value?.SelfInvoke(v => SimSpindleMomentCycleLineDiv = XmlConvert.ToBoolean(v));
            src.Element("SensorSpindleMomentCycleLineDiv")?.Value?.SelfInvoke(v => SensorSpindleMomentCycleLineDiv = XmlConvert.ToBoolean(v));
            src.Element("DynamometerForceCycleLineDiv")?.Value?.SelfInvoke(v => DynamometerForceCycleLineDiv = XmlConvert.ToBoolean(v));
            // EnableStepDiv and MessageTable default to true, so a file without these children
            // keeps those panels shown.
            src.Element("EnableStepDiv")?.Value?.SelfInvoke(v => EnableStepDiv = XmlConvert.ToBoolean(v));
            src.Element("MessageTable")?.Value?.SelfInvoke(v => MessageTable = XmlConvert.ToBoolean(v));
            src.Element("EnableDetailDiv0")?.Value?.SelfInvoke(v => EnableDetailDiv0 = XmlConvert.ToBoolean(v));
        }

        /// <summary>
        /// 生成XML序列化源
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <param name="relFile"></param>
        /// <param name="exhibitionOnly"></param>
        /// <returns></returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // XElement formats bool content through XmlConvert as "true"/"false", which the
            // constructor's ToBoolean reads back unchanged. The element names here must match the
            // ones the constructor reads, or a value is silently reset to its default on load.
            return new XElement(XName,
                new XElement("EnableStripAvailabilityChart", this.EnableStripAvailabilityChart),
                new XElement("EnableStripRoughnessChart", this.EnableStripRoughnessChart),
                new XElement("ColorIndexTimeChart", this.ColorIndexTimeChart),
                new XElement("ForceCycleLineDiv", this.ForceCycleLineDiv),
                new XElement("SimSpindleMomentCycleLineDiv", this.SimSpindleMomentCycleLineDiv),
                new XElement("SensorSpindleMomentCycleLineDiv", this.SensorSpindleMomentCycleLineDiv),
                new XElement("DynamometerForceCycleLineDiv", this.DynamometerForceCycleLineDiv),
                new XElement("EnableStepDiv", this.EnableStepDiv),
                new XElement("MessageTable", this.MessageTable),
                new XElement("EnableDetailDiv0", this.EnableDetailDiv0)
                );
        }
    }

    /// <summary>
    /// 用户可配置内容
    /// </summary>
    public class UserConfig : IMakeXmlSource
    {
        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="factory"></param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to XFactory.Default.
            if (factory == null)
                factory = XFactory.Default;

            // The generator passes baseDirectory through to the constructor and ignores the
            // remaining arguments.
            factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => {
                return new UserConfig(xml, baseDirectory);
            });
        }

        /// <summary>
        /// XML元素名
        /// </summary>
        public static string XName => "UserConfig";

        /// <summary>
        /// 语言名
        /// </summary>
        public string LanguageCode { get; set; } = "en";

        /// <summary>
        /// 是否显示物理选项（仅用于内置测试）
        /// </summary>
        public bool ShowPhysicsOptions { get; set; } = false;

        /// <summary>
        /// 是否启用全控制功能（仅用于内置测试）
        /// </summary>
        public bool EnableFullControl { get; set; } = false;

        /// <summary>
        /// 下限 MB
        /// </summary>
        public double GraphicCacheLowerLimitMb { get; set; } = 10;

        /// <summary>
        /// 上限 MB
        /// </summary>
        public double GraphicCacheUpperLimitMb { get; set; } = 1200;

        /// <summary>
        /// 缓存大小 MB
        /// </summary>
        public long GraphicCacheMb
        {
            // This is a pass-through to CubeTree.DispCacheMb and holds no value of its own. Every
            // UserConfig reads the same value, and a write from any of them changes it for all.
            get => CubeTree.DispCacheMb;
            set => CubeTree.DispCacheMb = value;
        }

        /// <summary>
        /// 显示的步序特征键列表
        /// </summary>
        public List<string> DisplayedStepPresentKeyList { get; set; } = new List<string>()
        {
            "StepIndex",
            "FileNo",
            "LineNo",
            "FilePath",
            "EndTimecode",
            "LineText",

            "FlagsText",
            "ToolId",
            "SpindleSpeed_rpm",
            "Feedrate_mmdmin",
            "Mrr_mm3ds",
            "AvgAbsTorque_Nm"
        };

        public FixtureEditorDisplayeeConfig FixtureSetupDisplayeeConfig { get; set; } = new FixtureEditorDisplayeeConfig();

        public WorkpieceEditorDisplayeeConfig EquipmentWorkpieceSetupDisplayeeConfig { get; set; } = new WorkpieceEditorDisplayeeConfig();

        /// <summary>
        /// 播放器分区配置
        /// </summary>
        public PlayerDivConfig PlayerDivConfig { get; set; } = new PlayerDivConfig();

        /// <summary>
        /// 构造函数
        /// </summary>
        public UserConfig() { }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="src"></param>
        public UserConfig(XElement src, string baseDirectory)
        {
            // A null element leaves every default, and it also leaves CubeTree.DispCacheMb
            // untouched.
            if (src == null)
                return;

            src.Element("ShowPhysicsOptions")?.Value?.SelfInvoke(v => ShowPhysicsOptions = XmlConvert.ToBoolean(v));
            // LanguageCode is taken verbatim without parsing. An empty element sets it to "",
            // which is what a null LanguageCode writes out.
            src.Element("LanguageCode")?.Value?.SelfInvoke(v => LanguageCode = v);
            src.Element("EnableFullControl")?.Value?.SelfInvoke(v => EnableFullControl = XmlConvert.ToBoolean(v));
            // The limits and GraphicCacheMb are set independently, with no check that the cache
            // size lies between them.
            src.Element("GraphicCacheLowerLimitMb")?.Value?.SelfInvoke(v => GraphicCacheLowerLimitMb = XmlConvert.ToDouble(v));
            src.Element("GraphicCacheUpperLimitMb")?.Value?.SelfInvoke(v => GraphicCacheUpperLimitMb = XmlConvert.ToDouble(v));
            // Parsing with ToInt64 means a fractional text such as "12.5" throws. A valid value is
            // stored straight into CubeTree.DispCacheMb.
            src.Element("GraphicCacheMb")?.Value?.SelfInvoke(v => GraphicCacheMb = XmlConvert.ToInt64(v));
            // A present list element replaces the whole default list rather than merging with it.
            // Item values are kept in document order with duplicates, and an element with no Item
            // children gives an empty list.
            src.Element("DisplayedStepPresentKeyList")?.SelfInvoke(ee => DisplayedStepPresentKeyList = ee.Elements("Item").Select(e => e.Value).ToList());
            // The wrapper element itself, not a child of it, is handed to the nested constructor.
            src.Element("FixtureSetupDisplayeeConfig")?.SelfInvoke(e => FixtureSetupDisplayeeConfig = new FixtureEditorDisplayeeConfig(e));
            src.Element("EquipmentWorkpieceSetupDisplayeeConfig")?.SelfInvoke(e => EquipmentWorkpieceSetupDisplayeeConfig = new WorkpieceEditorDisplayeeConfig(e));
            // PlayerDivConfig is written without a wrapper, so the element found here is the one
            // its own MakeXmlSource produced.
            src.Element("PlayerDivConfig")?.SelfInvoke(e => this.PlayerDivConfig = new PlayerDivConfig(e));
        }

        /// <summary>
        /// 生成XML序列化源
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <param name="relFile"></param>
        /// <param name="exhibitionOnly"></param>
        /// <returns></returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Writes the same child names the constructor reads, so a save followed by a load
            // restores each property. Example: keys ["StepIndex","ToolId"] become two Item
            // children, and reading them back gives the same list in the same order.
            return new XElement(XName,
                new XElement("ShowPhysicsOptions", this.ShowPhysicsOptions),
                new XElement("LanguageCode", this.LanguageCode),
                new XElement("EnableFullControl", this.EnableFullControl),
                new XElement("GraphicCacheLowerLimitMb", this.GraphicCacheLowerLimitMb),
                new XElement("GraphicCacheUpperLimitMb", this.GraphicCacheUpperLimitMb),
                new XElement("GraphicCacheMb", this.GraphicCacheMb),
                new XElement("DisplayedStepPresentKeyList", this.DisplayedStepPresentKeyList.Select(v => new XElement("Item", v))),
                new XElement("FixtureSetupDisplayeeConfig", this.FixtureSetupDisplayeeConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
                new XElement("EquipmentWorkpieceSetupDisplayeeConfig", this.EquipmentWorkpieceSetupDisplayeeConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
                this.PlayerDivConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)
                );
        }
    }
}
