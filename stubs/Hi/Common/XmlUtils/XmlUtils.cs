// Stand-in for the engine's XML serialisation helpers (Hi.Common.XmlUtils): a registry of
// generators by element name, and writing an object's XML source to a file.
using System.Xml.Linq;

namespace Hi.Common.XmlUtils
{
    public interface IMakeXmlSource
    {
        XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);
    }

    public static class MakeXmlSourceExtensions
    {
        public static XElement MakeXmlSource(this IMakeXmlSource src, string baseDirectory, string relFile)
            => src.MakeXmlSource(baseDirectory, relFile, false);
    }

    /// <summary>Builds an object from its XML element.</summary>
    public delegate object XGenerator(XElement src, string baseDirectory, string relFile, IProgress<object> progress, object[] res);

    public class XFactory
    {
        /// <summary>Holds a reader for each stand-in type that writes itself as plain XML.</summary>
        public static XFactory Default { get; } = PlainXml.RegisterAll(new XFactory());

        /// <summary>The default factory's generators.</summary>
        public static Dictionary<string, XGenerator> Regs => Default.Generators;

        public Dictionary<string, XGenerator> Generators { get; } = new Dictionary<string, XGenerator>();

        public static T Gen<T>(XElement src, string baseDirectory, out string absFilepath, IProgress<object> progress, bool printConfiguration, params object[] res)
        {
            absFilepath = null;
            return (T)Default.Generate(src, baseDirectory, null, progress, res);
        }

        public static T Gen<T>(XElement src, string baseDirectory, IProgress<object> progress)
            => Gen<T>(src, baseDirectory, out _, progress, false);

        public static T GenByFile<T>(string baseDirectory, string relFile, IProgress<object> progress, bool printConfiguration = false, params object[] res)
        {
            string path = Path.Combine(baseDirectory ?? "", relFile);
            if (printConfiguration)
                progress?.Report($"Load {path}");
            XElement src = XElement.Load(path);
            return (T)Default.Generate(src, Path.GetDirectoryName(Path.GetFullPath(path)), relFile, progress, res);
        }

        private object Generate(XElement src, string baseDirectory, string relFile, IProgress<object> progress, object[] res)
        {
            if (!Generators.TryGetValue(src.Name.LocalName, out XGenerator generator))
                throw new KeyNotFoundException($"No generator is registered for <{src.Name.LocalName}>.");
            return generator(src, baseDirectory, relFile, progress, res ?? []);
        }
    }

    public static class XmlUtil
    {
        public static void MakeXmlSourceToFile(IMakeXmlSource src, string file)
        {
            string fullPath = Path.GetFullPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            src.MakeXmlSource(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath), false).Save(fullPath);
        }
    }
}
