// Stand-in helper (Hi.Common.XmlUtils): the one writer and reader that the stand-in's data classes
// share, in the stand-in's own plain XML, not the engine's file format. An object is an element
// named by its type, holding an element per stored field: a value's text, its object's element, or
// an Item element per entry of a list, array or dictionary (with a Key attribute). A function
// field is stored as the value it gives; fields marked [NonSerialized] and other delegates are not
// stored.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Hi.Common.XmlUtils
{
    internal static class PlainXml
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Dictionary<string, Type> types = typeof(PlainXml).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        /// <summary>Registers the reader for every stand-in type that writes itself here: each
        /// IMakeXmlSource without a constructor of its own that reads an element.</summary>
        internal static XFactory RegisterAll(XFactory factory)
        {
            foreach (Type type in types.Values.Where(t => typeof(IMakeXmlSource).IsAssignableFrom(t)
                && t.GetConstructor([typeof(XElement)]) == null))
                factory.Generators[type.Name] = (src, baseDirectory, relFile, progress, res) => Read(src);
            return factory;
        }

        internal static XElement Write(object obj)
            => new XElement(obj.GetType().Name, Fields(obj.GetType())
                .Select(f => (name: NameOf(f), type: f.FieldType, value: f.GetValue(obj)))
                .Where(s => s.value != null).Select(s => Slot(s.name, s.type, s.value)));

        internal static object Read(XElement src)
        {
            Type type = types[src.Name.LocalName];
            object obj = type.GetConstructor(Members, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo field in Fields(type))
                if (src.Element(NameOf(field)) is XElement slot)
                    field.SetValue(obj, Value(slot, field.FieldType));
            return obj;
        }

        private static IEnumerable<FieldInfo> Fields(Type type) => type.GetFields(Members)
            .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (!typeof(Delegate).IsAssignableFrom(f.FieldType) || IsFunc(f.FieldType)));

        /// <summary>An auto-property's field goes by the property's name.</summary>
        private static string NameOf(FieldInfo field)
            => field.Name.StartsWith('<') ? field.Name[1..field.Name.IndexOf('>')] : field.Name;

        private static bool IsFunc(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>);

        private static bool IsText(Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(TimeSpan);
        }

        private static Type ItemType(Type type) => type.IsArray ? type.GetElementType() : type.GenericTypeArguments[^1];

        private static XElement Slot(string name, Type type, object value)
        {
            var slot = new XElement(name);
            if (value == null)
                return slot;
            if (IsText(type))
                slot.Value = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
            else if (IsFunc(type))
                return Slot(name, type.GenericTypeArguments[0], ((Delegate)value).DynamicInvoke());
            else if (value is IDictionary dictionary)
                foreach (DictionaryEntry entry in dictionary)
                {
                    XElement item = Slot("Item", ItemType(type), entry.Value);
                    item.SetAttributeValue("Key", TypeDescriptor.GetConverter(type.GenericTypeArguments[0]).ConvertToInvariantString(entry.Key));
                    slot.Add(item);
                }
            else if (value is IList list)
                foreach (object item in list)
                    slot.Add(Slot("Item", ItemType(type), item));
            else
                slot.Add(Write(value));
            return slot;
        }

        private static object Value(XElement slot, Type type)
        {
            if (IsText(type))
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(slot.Value);
            if (IsFunc(type))
                return typeof(PlainXml).GetMethod(nameof(Constant), BindingFlags.Static | BindingFlags.NonPublic)
                    .MakeGenericMethod(type.GenericTypeArguments[0]).Invoke(null, [Value(slot, type.GenericTypeArguments[0])]);
            var items = slot.Elements("Item").ToList();
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(ItemType(type), items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(Value(items[i], ItemType(type)), i);
                return array;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                foreach (XElement item in items)
                    dictionary[TypeDescriptor.GetConverter(type.GenericTypeArguments[0]).ConvertFromInvariantString(item.Attribute("Key").Value)]
                        = Value(item, ItemType(type));
                return dictionary;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XElement item in items)
                    list.Add(Value(item, ItemType(type)));
                return list;
            }
            return slot.Elements().FirstOrDefault() is XElement element ? Read(element) : null;
        }

        private static Func<T> Constant<T>(T value) => () => value;
    }
}
