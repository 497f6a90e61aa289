using Hi.ShellCommands;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mission
{
    /// <summary>
    /// Edits the NC code of the NcCodeCommand in DataContext.
    /// </summary>
    public partial class NcCodeCommandPanel : UserControl
    {
        private NcCodeCommand? NcCodeCommand => DataContext as NcCodeCommand;

        /// <summary>
        /// Raised when an edit of the code changes the command's title.
        /// </summary>
        public event EventHandler? TitleChanged;

        private bool _isUpdating;

        public NcCodeCommandPanel()
        {
            InitializeComponent();
            DataContextChanged += (s, e) => UpdateUI();
        }

        private void UpdateUI()
        {
            // The guard keeps filling the editor from being written back as an edit.
            _isUpdating = true;
            NcCodeTextBox.Text = NcCodeCommand?.NcCode ?? string.Empty;
            _isUpdating = false;
        }

        private void NcCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || NcCodeCommand == null)
                return;
            string oldTitle = NcCodeCommand.GetCommandTitle();
            NcCodeCommand.NcCode = NcCodeTextBox.Text;
            if (NcCodeCommand.GetCommandTitle() != oldTitle)
                TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
