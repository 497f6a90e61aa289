namespace HiNC_2025_win_desktop.Preference;

using Hi.HiNcKits;
using Hi.MachiningSteps;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HiNC_2025_win_desktop.Common;

/// <summary>
/// Window for configuring step presentation key preferences.
/// </summary>
public partial class StepPresentPreferenceWindow : Window
{
    public UserService UserService { get; }

    /// <summary>
    /// Resource manager for accessing localized strings from Hi.MachiningSteps assembly.
    /// </summary>
    private ResourceManager? _machiningStepResourceManager;

    /// <summary>
    /// Candidate keys that are not currently displayed.
    /// </summary>
    private readonly List<string> _candidateKeys = [];

    /// <summary>
    /// Currently displayed keys in order.
    /// </summary>
    private readonly List<string> _displayedKeys = [];

    /// <summary>
    /// Flag to prevent event handling during initialization.
    /// </summary>
    private bool _isInitializing = true;

    /// <summary>
    /// Logger instance.
    /// </summary>
    private readonly ILogger<StepPresentPreferenceWindow> _logger = App.ServiceProvider.GetRequiredService<ILogger<StepPresentPreferenceWindow>>();

    /// <summary>
    /// Any failure here is only logged, so the window can still open with empty panels.
    /// </summary>
    public StepPresentPreferenceWindow()
    {
        try
        {
            InitializeComponent();
            this.HideOnClose();
            UserService = App.ServiceProvider.GetRequiredService<UserService>();

            // Initialize resource manager for Hi.MachiningSteps
            try
            {
                // Constructing a ResourceManager does not look up resources; a missing resource
                // set only shows up on the first GetString call.
                _machiningStepResourceManager = new ResourceManager(
                    "Hi.MachiningSteps.MachiningStep",
                    typeof(MachiningStep).Assembly);
            }
            catch (Exception)
            {
                // Fall back to default resource manager if Hi.MachiningSteps resources not found
                _machiningStepResourceManager = null;
            }

            if (UserService != null)
            {
                // Get candidate keys from UserService
                if (UserService.CandidateStepPresentKeyList != null)
                {
                    // Both lists are copies, so toggling and reordering keys changes nothing in
                    // UserService until Save.
                    _candidateKeys.AddRange(UserService.CandidateStepPresentKeyList);
                }

                // Get currently displayed keys from UserService
                if (UserService.UserConfig != null && UserService.UserConfig.DisplayedStepPresentKeyList != null)
                {
                    _displayedKeys.AddRange(UserService.UserConfig.DisplayedStepPresentKeyList);
                }
            }

            InitializeUI();
            // The flag is cleared only after the buttons are built, so setting IsChecked on them
            // adds no keys twice.
            _isInitializing = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Initializes the UI elements.
    /// </summary>
    private void InitializeUI()
    {
        PopulateCandidateKeysByCategory();
        UpdateDisplayedKeysList();
    }

    /// <summary>
    /// Populates candidate keys as ToggleButtons grouped by category.
    /// </summary>
    private void PopulateCandidateKeysByCategory()
    {
        // Each returned string must match a panelMap key exactly, or the panelMap lookup below
        // throws KeyNotFoundException.
        string GetKeyCategory(string? key)
        {
            if (key == nameof(MachiningStep.StepIndex) ||
                key == nameof(MachiningStep.FileNo) ||
                key == nameof(MachiningStep.LineNo) ||
                key == nameof(MachiningStep.FilePath) ||
                key == nameof(MachiningStep.LineText) ||
                key == nameof(MachiningStep.FlagsText) ||
                key == nameof(MachiningStep.AccumulatedTime) ||
                key == nameof(MachiningStep.StepDuration))
            {
                return "File / Command / Flag / Time / System";
            }

            if (key == nameof(MachiningStep.ToolId) ||
                key == nameof(MachiningStep.SpindleSpeed_rpm) ||
                key == nameof(MachiningStep.Feedrate_mmdmin) ||
                key == nameof(MachiningStep.FeedPerTooth_mm) ||
                key == nameof(MachiningStep.FeedPerCycle_mm) ||
                key == nameof(MachiningStep.ToothArcDuration_s) ||
                key == nameof(MachiningStep.SpindleCyclePeriod_s) ||
                key == nameof(MachiningStep.CuttingSpeed_mmds) ||
                key == nameof(MachiningStep.BeginSpindleAngle_deg))
            {
                return "Tool / Feedrate / Spindle Speed";
            }

            // Any key starting with "MC." lands here; since a null key would throw on StartsWith,
            // the candidate keys are assumed non-null.
            if (key == nameof(MachiningStep.Cl) ||
                key.StartsWith("MC.") ||
                key == nameof(MachiningStep.MoveOnProgramCoordinate) ||
                key == nameof(MachiningStep.MovingLength_mm))
            {
                return "Coordinate / Move";
            }

            if (key == nameof(MachiningStep.IsTouched) ||
                key == nameof(MachiningStep.CuttingWidth_mm) ||
                key == nameof(MachiningStep.CuttingDepth_mm) ||
                key == nameof(MachiningStep.Mrr_mm3ds) ||
                key == nameof(MachiningStep.ChipThickness_um) ||
                key == nameof(MachiningStep.ChipThickness_mm) ||
                key == nameof(MachiningStep.ChipVolume_mm3) ||
                key == nameof(MachiningStep.ChipMass_mg) ||
                key == nameof(MachiningStep.ProgramSideCusp_um) ||
                key == nameof(MachiningStep.ReCutDepth_um) ||
                key == nameof(MachiningStep.DeltaTipDeflectionOnToolRunningCoordinate_um) ||
                key == nameof(MachiningStep.MaxTipDeflectionOnToolRunningCoordinate_um))
            {
                return "Cutting Geometry / Chip / Bias / Roughness";
            }

            if (key == nameof(MachiningStep.MaxAbsForce_N) ||
                key == nameof(MachiningStep.MaxForceOnToolRunningCoordinate_N) ||
                key == nameof(MachiningStep.AvgForceToToolOnToolRunningCoordinate_N) ||
                key == nameof(MachiningStep.AvgMomentAboutSensor_Nm) ||
                key == nameof(MachiningStep.AvgAbsMomentAboutSensorVec3d_Nm) ||
                key == nameof(MachiningStep.ThermalStress_MPa) ||
                key == nameof(MachiningStep.WorkpiecePlasticDepth_um) ||
                key == nameof(MachiningStep.SpindleInputPower_W) ||
                key == nameof(MachiningStep.SpindleOutputPower_W) ||
                key == nameof(MachiningStep.AccumulatedSpindleEnergyConsumption_kWh) ||
                key == nameof(MachiningStep.MaxMomentAboutToolTip_Nm) ||
                key == nameof(MachiningStep.MaxMomentAboutSensor_Nm) ||
                key == nameof(MachiningStep.YieldingStressRatio) ||
                key == nameof(MachiningStep.AvgMomentAboutToolTip_Nm) ||
                key == nameof(MachiningStep.AvgAbsTorque_Nm) ||
                key == nameof(MachiningStep.AvgMomentAboutToolTipOnToolRunningCoordinate_Nm) ||
                key == nameof(MachiningStep.AvgMomentAboutToolTipOnProgramCoordinate_Nm) ||
                key == nameof(MachiningStep.AvgMomentXyAboutObservationPoint_Nm) ||
                key == nameof(MachiningStep.AvgMomentXyByMapping_Nm) ||
                key == nameof(MachiningStep.AvgAbsTorqueByMapping_Nm) ||
                key == nameof(MachiningStep.AvgMomentXyErrorRatioWithMapping) ||
                key == nameof(MachiningStep.AvgAbsTorqueErrorRatioWithMapping) ||
                key == nameof(MachiningStep.AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm) ||
                key == nameof(MachiningStep.AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm) ||
                key == nameof(MachiningStep.MaxSpindleTorqueRatio) ||
                key == nameof(MachiningStep.ContinueSpindleTorqueRatio) ||
                key == nameof(MachiningStep.MaxSpindlePowerRatio) ||
                key == nameof(MachiningStep.ContinueSpindlePowerRatio))
            {
                return "Mechanics / Power / Energy";
            }

            if (key == nameof(MachiningStep.ChipTemperature_C) ||
                key == nameof(MachiningStep.CutterDermisTemperature_C) ||
                key == nameof(MachiningStep.CutterBodyTemperature_C) ||
                key == nameof(MachiningStep.WorkpieceDermisTemperature_C) ||
                key == nameof(MachiningStep.InstantCraterWear_um) ||
                key == nameof(MachiningStep.AccumulatedCraterWear_um) ||
                key == nameof(MachiningStep.AccumulatedFlankWearDepth_um) ||
                key == nameof(MachiningStep.AccumulatedFlankWearWidth_um) ||
                key == nameof(MachiningStep.SpindleTemperature_C) ||
                key == nameof(MachiningStep.SpindleWorkingTemperatureRatio) ||
                key == nameof(MachiningStep.ThermalYieldRatio))
            {
                return "Temperature / Wear";
            }

            // Keys that match no list, including newly added ones, are placed in the Custom panel.
            return "Custom";
        }

        // Clear all panels
        FileCmdFlagTimeSystemPanel.Children.Clear();
        ToolFeedrateSpindleSpeedPanel.Children.Clear();
        CoordinateMovePanel.Children.Clear();
        CuttingGeometryPanel.Children.Clear();
        MechanicsPowerEnergyPanel.Children.Clear();
        TemperatureWearPanel.Children.Clear();
        CustomPanel.Children.Clear();

        var panelMap = new Dictionary<string, WrapPanel>
        {
            { "File / Command / Flag / Time / System", FileCmdFlagTimeSystemPanel },
            { "Tool / Feedrate / Spindle Speed", ToolFeedrateSpindleSpeedPanel },
            { "Coordinate / Move", CoordinateMovePanel },
            { "Cutting Geometry / Chip / Bias / Roughness", CuttingGeometryPanel },
            { "Mechanics / Power / Energy", MechanicsPowerEnergyPanel },
            { "Temperature / Wear", TemperatureWearPanel },
            { "Custom", CustomPanel }
        };

        foreach (var key in _candidateKeys)
        {
            // Get category for the key
            var category = GetKeyCategory(key);
            // A key present in the displayed list but absent from the candidates gets no toggle
            // button, though it still appears in the list box.
            var panel = panelMap[category];

            bool isChecked = _displayedKeys.Contains(key);

            // Default to using the key as display name
            string displayName = key;

            // Get localized name from PresentAccess.Present.Name if available
            // Since StepPresentAccessDictionary is non-nullable in UserService,
            // we can directly check if it contains the key
            // Initialize tooltip to default display name; will be updated if name found
            string tooltip = key;
            if (UserService != null &&
                UserService.StepPresentAccessDictionary != null &&
                UserService.StepPresentAccessDictionary.TryGetValue(key, out var presentAccess) &&
                presentAccess != null &&
                presentAccess.Present != null)
            {
                // Use the Present.Name directly as the localization key
                // The Name contains English identifiers such as "CuttingSpeed_mmds"
                // which serve as localization keys, e.g. "CuttingSpeed_mmds.DisplayName"
                displayName = presentAccess.Present.Name ?? key;
                // The same name is passed as both key and default, so an unlocalized name is shown
                // unchanged.
                displayName = GetLocalizedPropertyName(displayName, displayName);

                // Tooltip shows the localized name
                tooltip = displayName;
            }

            var toggleButton = new ToggleButton
            {
                Content = displayName.Replace("_", "__"), // Escape underscore for access key
                ToolTip = tooltip,
                Margin = new Thickness(5),
                Padding = new Thickness(5),
                MinWidth = 120,
                Tag = key, // Store key in Tag
                IsChecked = isChecked
            };

            toggleButton.Checked += OnCandidateKeyToggled;
            toggleButton.Unchecked += OnCandidateKeyToggled;

            panel.Children.Add(toggleButton);
        }
    }

    /// <summary>
    /// Updates the displayed keys list box.
    /// </summary>
    private void UpdateDisplayedKeysList()
    {
        DisplayedKeysListBox.Items.Clear();

        foreach (var key in _displayedKeys)
        {
            // Default to using the key as display text
            var displayText = key;

            // Get localized name from PresentAccess.Present.Name if available
            // Since StepPresentAccessDictionary is non-nullable in UserService,
            // we can directly check if it contains the key
            if (UserService != null &&
                UserService.StepPresentAccessDictionary != null &&
                UserService.StepPresentAccessDictionary.TryGetValue(key, out var presentAccess) &&
                presentAccess != null &&
                presentAccess.Present != null)
            {
                // Use the Present.Name directly as the localization key
                // The Name contains English identifiers such as "CuttingSpeed_mmds"
                // which serve as localization keys, e.g. "CuttingSpeed_mmds.DisplayName"
                displayText = presentAccess.Present.Name ?? key;
                displayText = GetLocalizedPropertyName(displayText, displayText);
            }

            var textBlock = new TextBlock
            {
                Text = displayText,
                Tag = key, // Store key in Tag
                Padding = new Thickness(3),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            DisplayedKeysListBox.Items.Add(textBlock);
        }
    }

    /// <summary>
    /// Event handler for candidate key toggle button change.
    /// </summary>
    private void OnCandidateKeyToggled(object sender, RoutedEventArgs e)
    {
        // This guards against Checked events fired while the buttons are being created with
        // IsChecked already set.
        if (_isInitializing) return; // Ignore events during initialization

        if (sender is not ToggleButton toggleButton) return;
        var key = toggleButton.Tag as string;

        // The Contains checks below keep the list free of duplicates when a button is checked
        // again.
        if (key == null || toggleButton == null) return;

        if (toggleButton.IsChecked == true)
        {
            // Checked - add to displayed keys
            if (!_displayedKeys.Contains(key))
            {
                _displayedKeys.Add(key);
                // Rebuilding the list clears the list box selection, which turns the move and
                // remove buttons off again.
                UpdateDisplayedKeysList();
            }
        }
        else
        {
            // Unchecked - remove from displayed keys
            if (_displayedKeys.Contains(key))
            {
                _displayedKeys.Remove(key);
                UpdateDisplayedKeysList();
            }
        }
    }

    /// <summary>
    /// Event handler for displayed keys list box selection change.
    /// </summary>
    private void OnDisplayedKeysListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        bool hasSelection = DisplayedKeysListBox.SelectedItem != null;
        // Move Up is disabled on the first row and Move Down on the last, so the click handlers
        // never move past either end.
        MoveUpButton.IsEnabled = hasSelection && DisplayedKeysListBox.SelectedIndex > 0;
        MoveDownButton.IsEnabled = hasSelection && DisplayedKeysListBox.SelectedIndex < DisplayedKeysListBox.Items.Count - 1;
        RemoveButton.IsEnabled = hasSelection;
    }

    /// <summary>
    /// Event handler for move up button click.
    /// </summary>
    private void OnMoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = DisplayedKeysListBox.SelectedIndex;
        if (selectedIndex > 0)
        {
            var selectedItem = DisplayedKeysListBox.SelectedItem as TextBlock;
            if (selectedItem == null) return;
            var key = selectedItem.Tag as string;
            if (key == null) return;

            // Move in displayed keys list
            _displayedKeys.RemoveAt(selectedIndex);
            // The list box index matches the list index because UpdateDisplayedKeysList rebuilds
            // one row per key in order.
            _displayedKeys.Insert(selectedIndex - 1, key);

            UpdateDisplayedKeysList();
            // The selection is restored after the rebuild so the moved row stays selected, for
            // example row 3 moves up and row 2 is selected.
            DisplayedKeysListBox.SelectedIndex = selectedIndex - 1;
        }
    }

    /// <summary>
    /// Event handler for move down button click.
    /// </summary>
    private void OnMoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = DisplayedKeysListBox.SelectedIndex;
        if (selectedIndex >= 0 && selectedIndex < DisplayedKeysListBox.Items.Count - 1)
        {
            var selectedItem = DisplayedKeysListBox.SelectedItem as TextBlock;
            if (selectedItem == null) return;
            var key = selectedItem.Tag as string;
            if (key == null) return;

            // Move in displayed keys list
            _displayedKeys.RemoveAt(selectedIndex);
            _displayedKeys.Insert(selectedIndex + 1, key);

            UpdateDisplayedKeysList();
            DisplayedKeysListBox.SelectedIndex = selectedIndex + 1;
        }
    }

    /// <summary>
    /// Event handler for remove button click.
    /// </summary>
    private void OnRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // This relies on list box rows lining up one-to-one with _displayedKeys.
        int selectedIndex = DisplayedKeysListBox.SelectedIndex;
        if (selectedIndex >= 0)
        {
            var selectedItem = DisplayedKeysListBox.SelectedItem as TextBlock;
            if (selectedItem == null) return;
            var key = selectedItem.Tag as string;
            if (key == null) return;

            // Remove from displayed keys (it's guaranteed to be in displayed keys)
            _displayedKeys.RemoveAt(selectedIndex);

            // Find and uncheck the corresponding ToggleButton
            UpdateToggleButtonState(key, false);

            UpdateDisplayedKeysList();

            // Select the next item if available
            if (DisplayedKeysListBox.Items.Count > 0)
            {
                // The next row keeps the removed index; after the last row is removed, the new
                // last row is selected, so removing row 4 of 5 selects row 4 of 4.
                DisplayedKeysListBox.SelectedIndex = Math.Min(selectedIndex, DisplayedKeysListBox.Items.Count - 1);
            }
        }
    }

    /// <summary>
    /// Updates the checked state of a ToggleButton for the given key.
    /// </summary>
    private void UpdateToggleButtonState(string key, bool isChecked)
    {
        // Only the first button whose Tag matches is changed, because each candidate key gets a
        // single button.
        foreach (var panel in new[] { FileCmdFlagTimeSystemPanel, ToolFeedrateSpindleSpeedPanel, CoordinateMovePanel, CuttingGeometryPanel, MechanicsPowerEnergyPanel, TemperatureWearPanel, CustomPanel })
        {
            foreach (var child in panel.Children)
            {
                if (child is ToggleButton toggleButton && toggleButton.Tag as string == key)
                {
                    toggleButton.IsChecked = isChecked;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Event handler for save button click.
    /// </summary>
    private void OnSaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the config list is null, nothing is saved, yet the window still closes.
            if (UserService != null && UserService.UserConfig != null && UserService.UserConfig.DisplayedStepPresentKeyList != null)
            {
                // Save the new displayed keys list to UserConfig
                UserService.UserConfig.DisplayedStepPresentKeyList.Clear();
                // The config list is cleared and refilled instead of replaced, so anything else
                // holding that list sees the new order.
                UserService.UserConfig.DisplayedStepPresentKeyList.AddRange(_displayedKeys);

                // Save updated UserConfig to file
                UserService.SaveUserConfig();

                _logger.LogInformation("Step presentation preferences saved successfully.");
            }

            // Close window
            Close();
        }
        catch (Exception ex)
        {
            // When saving throws, the window stays open so the user can try again or cancel.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// Event handler for cancel button click.
    /// </summary>
    private void OnCancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Retrieves localized text for MachiningStep property name from Hi.MachiningSteps localization.
    /// Uses the same mechanism as MachiningStep class:
    /// 1. Use PropertyName as localization key
    /// 2. Try to get localized string via ResourceManager.GetString
    /// </summary>
    /// <param name="propertyName">MachiningStep property name (used as localization key)</param>
    /// <param name="defaultName">Default name if localization lookup fails</param>
    /// <returns>Localized string or default name</returns>
    private string GetLocalizedPropertyName(string propertyName, string defaultName)
    {
        try
        {
            // Use the Hi.MachiningSteps ResourceManager if available
            if (_machiningStepResourceManager == null) return defaultName;

            // Directly use PropertyName as localization key (same as MachiningStep class)
            // Try to get localized string from Hi.MachiningSteps resources
            var localizedString = _machiningStepResourceManager.GetString(propertyName, CultureInfo.CurrentUICulture);

            // Fallback to English name as localization key if PropertyName lookup fails
            if (string.IsNullOrEmpty(localizedString))
                localizedString = _machiningStepResourceManager.GetString(defaultName, CultureInfo.CurrentUICulture);

            // ResourceManager.GetString returns null if key not found, which we check

            // Return the localized string if found, otherwise return the default name
            return !string.IsNullOrEmpty(localizedString) ? localizedString : defaultName;
        }
        catch (Exception)
        {
            // If any error occurs, return the default name
            return defaultName;
        }
    }
}
