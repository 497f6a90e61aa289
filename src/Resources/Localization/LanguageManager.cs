using Hi.HiNcKits;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Resources.Localization;

/// <summary>
/// Manages application language switching and resource loading.
/// </summary>
public class LanguageManager
{
    /// <summary>
    /// Logger instance for this class.
    /// </summary>
    private readonly ILogger<LanguageManager> _logger = App.ServiceProvider.GetRequiredService<ILogger<LanguageManager>>();

    /// <summary>
    /// Supported language codes.
    /// </summary>
    public const string English = "en";
    public const string SimplifiedChinese = "zh-Hans";
    public const string TraditionalChinese = "zh-Hant";

    /// <summary>
    /// Current language code.
    /// </summary>
    private string _currentLanguage = English;

    /// <summary>
    /// Gets or sets the current language code.
    /// </summary>
    public string CurrentLanguage
    {
        // Reading never touches user settings; only the private setter writes the code back into
        // UserConfig and raises LanguageChanged.
        get => _currentLanguage;
        private set
        {
            // Setting the same code again neither writes the config nor raises LanguageChanged.
            if (_currentLanguage != value)
            {
                _currentLanguage = value;
                // The config is updated here but not saved; ChangeLanguage saves it afterwards
                // with LooseSaveUserConfig.
                _userService.UserConfig.LanguageCode = _currentLanguage;
                LanguageChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Event raised when language changes.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Application service instance.
    /// </summary>
    private readonly UserService _userService;

    /// <summary>
    /// A non-empty saved code wins over the system UI culture, which is taken as the nearest of
    /// its parent cultures that has a strings dictionary (for example "en" for "en-US"), else English.
    /// </summary>
    public LanguageManager(UserService appService)
    {
        // Initialize with current system language or saved preference
        _userService = appService;

        var savedLanguage = appService.UserConfig.LanguageCode;
        if (!string.IsNullOrEmpty(savedLanguage))
        {
            InitializeLanguage(savedLanguage);

        }
        else
        {
            // Try to use system language
            var systemCulture = CultureInfo.CurrentUICulture;
            while (systemCulture.Name is not ("" or English or SimplifiedChinese or TraditionalChinese))
                systemCulture = systemCulture.Parent;
            var systemLanguage = systemCulture.Name == "" ? English : systemCulture.Name;
            InitializeLanguage(systemLanguage);
        }
    }

    /// <summary>
    /// Gets the display name for a language code.
    /// </summary>
    /// <param name="languageCode">The language code.</param>
    /// <returns>The display name.</returns>
    public static string GetLanguageDisplayName(string languageCode)
    {
        return languageCode switch
        {
            SimplifiedChinese => "Simplified Chinese",
            TraditionalChinese => "Traditional Chinese",
            English => "English",
            _ => languageCode
        };
    }

    /// <summary>
    /// Initializes the language settings.
    /// </summary>
    /// <param name="languageCode">The language code to initialize.</param>
    private void InitializeLanguage(string? languageCode)
    {
        // A null or empty code leaves the default English field unset in the config and skips
        // loading any localization dictionary.
        if (string.IsNullOrEmpty(languageCode)) return;

        // The backing field is set directly so that construction raises no LanguageChanged event.
        _currentLanguage = languageCode;
        _userService.UserConfig.LanguageCode = languageCode;

        // Set culture for all threads
        var culture = new CultureInfo(languageCode);
        // The Default* properties cover threads created later, while the current-thread properties
        // cover the thread already running.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        // Load resource dictionary
        RefreshResources();
    }

    /// <summary>
    /// Switches the application language.
    /// </summary>
    /// <param name="languageCode">The target language code.</param>
    public void ChangeLanguage(string? languageCode)
    {
        // Re-selecting the active language returns early, so nothing is saved and no resources are
        // reloaded.
        if (string.IsNullOrEmpty(languageCode) || languageCode == CurrentLanguage)
            return;

        // Subscribers to LanguageChanged run before the cultures are switched and before the new
        // dictionary is merged.
        CurrentLanguage = languageCode;

        // Update culture
        var culture = new CultureInfo(languageCode);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        // Saving happens before RefreshResources, so the choice is stored even if loading the
        // dictionary throws.
        _userService.LooseSaveUserConfig();

        RefreshResources();

        // Log language change with appropriate message
        var messageTemplate = Application.Current.TryFindResource("Message_LanguageChanged") as string
            ?? "Language changed to: {0}";
        _logger.LogInformation(string.Format(messageTemplate, GetLanguageName(languageCode)));

        var restartMessage = Application.Current.TryFindResource("Message_RestartRequired") as string
            ?? "Please restart the program to have the best experience.";
        _logger.LogInformation(restartMessage);
    }

    /// <summary>
    /// Gets the display name for a language code.
    /// </summary>
    /// <param name="languageCode">The language code.</param>
    /// <returns>The language name.</returns>
    private string GetLanguageName(string? languageCode)
    {
        // Unlike GetLanguageDisplayName, this returns each name in its own language; an unknown
        // code is returned unchanged.
        return languageCode switch
        {
            English => "English",
            SimplifiedChinese => "简体中文",
            TraditionalChinese => "繁體中文",
            _ => languageCode ?? ""
        };
    }

    /// <summary>
    /// Refreshes the resource dictionaries.
    /// </summary>
    private void RefreshResources()
    {
        // Every merged dictionary whose source path contains the localization folder is removed,
        // so only one language set stays merged.
        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

        // Remove old localization resource dictionaries
        var toRemove = new List<ResourceDictionary>();
        foreach (var dict in mergedDictionaries)
        {
            if (dict.Source != null && dict.Source.OriginalString.Contains("/Resources/Localization/"))
            {
                toRemove.Add(dict);
            }
        }

        // Removal happens in a second pass because removing while enumerating the merged
        // collection would invalidate the enumerator.
        foreach (var dict in toRemove)
        {
            mergedDictionaries.Remove(dict);
        }

        // Add new localization resource dictionary
        var newResourceDictionary = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Resources/Localization/Strings.{CurrentLanguage}.xaml", UriKind.Absolute)
        };

        mergedDictionaries.Add(newResourceDictionary);
    }
}
