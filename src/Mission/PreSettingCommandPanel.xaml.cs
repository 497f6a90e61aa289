/*
 * Code-behind for a pre-setting command editor that works on the PreSettingCommand found in
 * DataContext. It lets the user pick a runtime geometry file and a machining-motion resolution
 * type. On Loaded it fills the resolution combo box with three localized items and then calls
 * UpdateResolutionUI. That method builds input fields when the resolution is the fixed kind and
 * selects the combo item that matches the command. Picking an item replaces the command's
 * resolution only when the type differs, then rebuilds the fields. Exceptions in the browse and
 * selection handlers are logged and swallowed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Hi.Common.PathUtils;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.Numerical.MachiningMotionResolutionUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ShellCommands = Hi.ShellCommands;
using Hi.Numerical;

namespace HiNC_2025_win_desktop.Mission
{
    public partial class PreSettingCommandPanel : UserControl
    {
        /// <summary>
        /// Taken from the app-wide provider when the field is initialized; used only to log
        /// exceptions caught in the event handlers.
        /// </summary>
        private readonly ILogger<PreSettingCommandPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<PreSettingCommandPanel>>();

        public LocalProjectService MachiningProjectService { get; }

        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        public UserService UserService { get; }

        public string? BaseDirectory => MachiningProject?.BaseDirectory;

        public PreSettingCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            UserService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
            // Setup waits for Loaded instead of running here; UpdateResolutionUI reads the command
            // from DataContext and returns early without one.
            Loaded += PreSettingCommandPanel_Loaded;
        }

        private void PreSettingCommandPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the items must exist before UpdateResolutionUI sets SelectedIndex,
            // because it skips selection when the combo box is empty.
            PopulateResolutionTypeComboBox();
            UpdateResolutionUI();
        }

        private void PopulateResolutionTypeComboBox()
        {
            // Clearing keeps a repeated Loaded event from appending duplicate items; it also drops
            // any selection, and the resulting SelectionChanged with index -1 matches no case, so
            // the command keeps its resolution.
            ResolutionTypeComboBox.Items.Clear();

            // FeedPerCycle
            var feedPerCycle = new ComboBoxItem();
            // SetResourceReference binds the text to a dynamic resource key, so the label follows
            // changes to the resource dictionaries, such as a language switch.
            feedPerCycle.SetResourceReference(ComboBoxItem.ContentProperty, "PreSetting_FeedPerCycle");
            // Item order fixes indices 0, 1 and 2, which the selection handler and
            // UpdateResolutionUI both map to resolution types; reordering here means changing
            // both.
            ResolutionTypeComboBox.Items.Add(feedPerCycle);

            // FeedPerTooth
            var feedPerTooth = new ComboBoxItem();
            feedPerTooth.SetResourceReference(ComboBoxItem.ContentProperty, "PreSetting_FeedPerTooth");
            ResolutionTypeComboBox.Items.Add(feedPerTooth);

            // Fixed
            var fixedType = new ComboBoxItem();
            fixedType.SetResourceReference(ComboBoxItem.ContentProperty, "PreSetting_Fixed");
            ResolutionTypeComboBox.Items.Add(fixedType);

            // No index is set here: UpdateResolutionUI selects the item matching the command's own
            // resolution, so showing a command never replaces it.
        }

        private void BrowseRuntimeGeomFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Runtime Geometry File",
                    Filter = "Geometry Files (*.wct;*.stl)|*.wct;*.stl|All Files (*.*)|*.*",
                    FilterIndex = 1
                };

                // The project folder becomes the start folder only when it is set and exists on
                // disk; otherwise the dialog uses its own default.
                if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory))
                {
                    dialog.InitialDirectory = BaseDirectory;
                }

                // ShowDialog returns bool?, so comparing to true treats both cancel (false) and
                // null as no selection.
                if (dialog.ShowDialog() == true)
                {
                    // Without a PreSettingCommand as DataContext, the chosen file is dropped
                    // without notice.
                    var command = DataContext as ShellCommands.PreSettingCommand;
                    if (command != null)
                    {
                        string selectedPath = dialog.FileName;
                        // Files inside the project folder are stored relative to it, e.g. base
                        // C:\P and pick C:\P\geo\a.stl gives geo\a.stl; anything else keeps the
                        // full path.
                        if (!string.IsNullOrEmpty(BaseDirectory) && PathUtil.IsDescendant(selectedPath, BaseDirectory))
                        {
                            command.RuntimeGeomFile = Path.GetRelativePath(BaseDirectory, selectedPath);
                        }
                        else
                        {
                            command.RuntimeGeomFile = selectedPath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a dialog or path error, is logged with its message and not
                // rethrown, so the UI keeps running.
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Runs both for user picks and when UpdateResolutionUI sets SelectedIndex; the type checks
        /// below make the programmatic case leave the command unchanged.
        /// </summary>
        private void ResolutionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var command = DataContext as ShellCommands.PreSettingCommand;
                if (command == null)
                    return;

                // ComboBoxのセレクションに基づいて適切なResolution型を生成
                switch (ResolutionTypeComboBox.SelectedIndex)
                {
                    case 0:
                        if (command.MachiningMotionResolution is not FeedPerCycleMachiningMotionResolution)
                            command.MachiningMotionResolution = new FeedPerCycleMachiningMotionResolution();
                        break;
                    case 1:
                        if (command.MachiningMotionResolution is not FeedPerToothMachiningMotionResolution)
                            command.MachiningMotionResolution = new FeedPerToothMachiningMotionResolution();
                        break;
                    case 2:
                        // For example, reselecting Fixed while the command already holds a
                        // FixedMachiningMotionResolution keeps the linear and rotary values
                        // already entered, instead of resetting them with a new instance.
                        if (command.MachiningMotionResolution is not FixedMachiningMotionResolution)
                            command.MachiningMotionResolution = new FixedMachiningMotionResolution();
                        break;
                }

                // Rebuilds the fields for the new type; inside it, SelectedIndex is set to the
                // value it already has, which raises no further SelectionChanged, so there is no
                // loop.
                UpdateResolutionUI();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        private void UpdateResolutionUI()
        {
            var command = DataContext as ShellCommands.PreSettingCommand;
            // With no command or no resolution, the UI is left as it was, including the old fields
            // and selection.
            if (command?.MachiningMotionResolution == null)
                return;

            // Clear previous content
            ResolutionParametersPanel.Content = null;

            // UI parameters for FixedResolution
            if (command.MachiningMotionResolution is FixedMachiningMotionResolution fixedRes)
            {
                // Fields are built in code because which controls appear depends on the resolution
                // type at runtime; the handlers capture fixedRes, the instance held by the
                // command.
                var panel = new StackPanel { Orientation = Orientation.Horizontal };

                var linearLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
                linearLabel.SetResourceReference(Label.ContentProperty, "PreSetting_LinearResolution");
                panel.Children.Add(linearLabel);

                // ToString and the TryParse calls below both use the current culture, so the shown
                // value reads back unchanged.
                var linearTextBox = new TextBox
                {
                    Width = 80,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = fixedRes.LinearResolution_mm.ToString(),
                    Margin = new Thickness(0, 0, 15, 0)
                };
                // Every text change writes through only when the text parses as a double; an empty
                // box or letters leave the last valid value on the command.
                linearTextBox.TextChanged += (s, e) =>
                {
                    if (double.TryParse(linearTextBox.Text, out double val))
                        fixedRes.LinearResolution_mm = val;
                };
                panel.Children.Add(linearTextBox);

                var angleLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
                angleLabel.SetResourceReference(Label.ContentProperty, "PreSetting_AngleResolution");
                panel.Children.Add(angleLabel);

                var angleTextBox = new TextBox
                {
                    Width = 80,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = fixedRes.RotaryResolution_deg.ToString()
                };
                angleTextBox.TextChanged += (s, e) =>
                {
                    if (double.TryParse(angleTextBox.Text, out double val))
                        fixedRes.RotaryResolution_deg = val;
                };
                panel.Children.Add(angleTextBox);

                // Replaces the null set above; for the other two types Content stays null and no
                // fields show.
                ResolutionParametersPanel.Content = panel;
            }
            // FeedPerTooth, FeedPerCycle doesn't have any user-configurable parameters
            // so no UI to add

            // Update ComboBox selection if it was changed programmatically
            if (ResolutionTypeComboBox.Items.Count > 0)
            {
                // Determine and set the correct selection index
                if (command.MachiningMotionResolution is FeedPerCycleMachiningMotionResolution)
                    ResolutionTypeComboBox.SelectedIndex = 0;
                else if (command.MachiningMotionResolution is FeedPerToothMachiningMotionResolution)
                    ResolutionTypeComboBox.SelectedIndex = 1;
                else if (command.MachiningMotionResolution is FixedMachiningMotionResolution)
                    ResolutionTypeComboBox.SelectedIndex = 2;
            }
        }
    }
}
