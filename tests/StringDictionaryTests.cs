/*
 * Checks that the English, Simplified and Traditional Chinese string dictionaries declare the same
 * keys, and that every key named by Translations exists in English.
 */
using System.Reflection;
using System.Xml.Linq;
using HiNC_2025_win_desktop.Mission;
using Xunit;

namespace Tests;

public class StringDictionaryTests
{
    private static HashSet<string> Keys(string code)
    {
        // The path climbs from the test output directory into the source tree; each top-level
        // element's x:Key becomes one set entry.
        string dir = Path.Combine(AppContext.BaseDirectory, "../../../../src/Resources/Localization");
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        return XElement.Load(Path.Combine(dir, $"Strings.{code}.xaml")).Elements().Select(e => (string)e.Attribute(x + "Key")!).ToHashSet();
    }

    [Fact]
    public void EveryLanguageHoldsTheSameKeysAndTheNcFileKeys()
    {
        var english = Keys("en");

        Assert.Equal(english, Keys("zh-Hans"));
        Assert.Equal(english, Keys("zh-Hant"));
        var translations = typeof(Translations).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (string)f.GetValue(null)!);
        // Subset requires every Translations field value to be an English key; English may hold
        // more.
        Assert.Subset(english, translations.ToHashSet());
    }
}
