/*
 * Panel code-behind that takes the shared project and user services from the application's service
 * provider and exposes the current project and its base directory. After the XAML is built, it
 * shows the shot-file and optimization groups only when the user's physics setting is on.
 */
using System.Windows;
using System.Windows.Controls;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;

namespace HiNC_2025_win_desktop.Mission
{
    public partial class PostExecutionCommandPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }

        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        public UserService UserService { get; }

        public string? BaseDirectory => MachiningProject?.BaseDirectory;

        public PostExecutionCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            UserService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
            // Must follow InitializeComponent, since the named group boxes exist only once the
            // XAML is loaded; this is the only call, so visibility is set once per panel.
            UpdateVisibility();
        }

        /// <summary>
        /// 物理エンジン有効時のみ表示するUI要素を制御
        /// </summary>
        private void UpdateVisibility()
        {
            // With no service the value falls back to false, so both groups collapse.
            bool enablePhysics = UserService?.EnablePhysics ?? false;

            // ショットファイル関連UI
            ShotFilesGroupBox.Visibility = enablePhysics ? Visibility.Visible : Visibility.Collapsed;

            // 最適化関連UI
            OptimizationGroupBox.Visibility = enablePhysics ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
