// Stand-in for the engine's presentation attribute (Hi.Common): how a step property is shown.
namespace Hi.Common
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PresentAttribute : Attribute
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string DataFormatString { get; set; }
        public string TailUnitString { get; set; }
    }

    /// <summary>A presented property and how to read it from a step.</summary>
    public class PresentAccess
    {
        public PresentAccess(PresentAttribute present, Func<object, object> getValueFunc)
        {
            Present = present;
            GetValueFunc = getValueFunc;
        }

        public PresentAttribute Present { get; }
        public Func<object, object> GetValueFunc { get; }
    }
}
