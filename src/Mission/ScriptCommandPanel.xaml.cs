/*
 * Code-behind for editing a script command's title and script text. The command edited is the
 * DataContext when that is a ScriptCommand, otherwise the project's PlayerCommand if it is one. A
 * DataContext change copies title and script into the editors under the _isUpdating guard. Script
 * edits are written back on every text change. Title edits are written back on key-up only when
 * the text differs from the last seen title, and then TitleChanged is raised.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ShellCommands = Hi.ShellCommands;
using Hi.MachiningProcs;
using Microsoft.Win32;
using AvalonEdit = ICSharpCode.AvalonEdit;

namespace HiNC_2025_win_desktop.Mission
{
    public partial class ScriptCommandPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }

        private MachiningProject? MachiningProject => MachiningProjectService.MachiningProject;

        /// <summary>
        /// Re-evaluated on each access, so every handler writes to whichever command is current at
        /// that moment.
        /// </summary>
        private ShellCommands.ScriptCommand? ScriptCommand => DataContext as ShellCommands.ScriptCommand
            ?? MachiningProject?.PlayerCommand as ShellCommands.ScriptCommand;

        /// <summary>
        /// Raised only from a key-up that changed the title; titles filled in by UpdateUI do not
        /// raise it.
        /// </summary>
        public event EventHandler? TitleChanged;

        public ScriptCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            InitializeComponent();
            ScriptTextBox.TextChanged += ScriptTextBox_TextChanged;
            DataContextChanged += OnDataContextChanged;
            Loaded += ScriptCommandPanel_Loaded;
        }

        /// <summary>
        /// Title text as last seen, so key-ups that leave it unchanged, such as arrows or Shift,
        /// are ignored.
        /// </summary>
        private string _lastTitle = string.Empty;
        private bool _isUpdating;

        private void ScriptCommandPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (ScriptTitleTextBox != null)
            {
                ScriptTitleTextBox.KeyUp += ScriptTitleTextBox_KeyUp;
		_lastTitle = ScriptTitleTextBox.Text ?? string.Empty;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateUI();
	    if (ScriptTitleTextBox != null)
	    {
		// Resyncing after UpdateUI keeps the new command's own title from counting as a user
		// change on the next key-up.
		_lastTitle = ScriptTitleTextBox.Text ?? string.Empty;
	    }
        }

        private void UpdateUI()
        {
            // The guard keeps filling the editor from being written back as an edit.
            _isUpdating = true;
            ScriptTitleTextBox.Text = ScriptCommand?.Title ?? string.Empty;
            ScriptTextBox.Text = ScriptCommand?.Script ?? string.Empty;
            _isUpdating = false;
        }

        private void ScriptTextBox_TextChanged(object? sender, EventArgs e)
        {
            if (!_isUpdating && ScriptCommand != null)
                ScriptCommand.Script = ScriptTextBox.Text;
        }

        private void ScriptTitleTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            string currentTitle = ScriptTitleTextBox.Text ?? string.Empty;
            if (currentTitle != _lastTitle)
            {
                _lastTitle = currentTitle;
                if (ScriptCommand != null)
                    ScriptCommand.Title = currentTitle;
                TitleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
