// Stand-in for AvalonEdit's highlighting registry: definitions by name, with no colouring rules.
using System.ComponentModel;
using System.Globalization;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        private readonly Dictionary<string, IHighlightingDefinition> definitions = new(StringComparer.OrdinalIgnoreCase);

        public IHighlightingDefinition GetDefinition(string name)
        {
            lock (definitions)
            {
                // An unknown name here gets a new, empty definition that is then kept, unlike
                // AvalonEdit's manager, which returns null for a name it has not registered.
                if (!definitions.TryGetValue(name, out var definition))
                    definitions[name] = definition = new NamedDefinition(name);
                return definition;
            }
        }

        private sealed record NamedDefinition(string Name) : IHighlightingDefinition;
    }

    /// <summary>Lets XAML write SyntaxHighlighting="XML".</summary>
    public class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string name ? HighlightingManager.Instance.GetDefinition(name) : base.ConvertFrom(context, culture, value);
    }
}
