/*
 * Option panel code-behind that takes the shared LocalProjectService and UserService from the
 * application's service provider and exposes them, plus the service's current MachiningProject, as
 * read-only properties.
 */
using System.Windows;
using System.Windows.Controls;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using ShellCommands = Hi.ShellCommands;

namespace HiNC_2025_win_desktop.Mission
{
    /// <summary>
    /// NC最適化オプションパネル
    /// </summary>
    public partial class NcOptOptionPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }

        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        public UserService UserService { get; }

        public NcOptOptionPanel()
        {
            // Both services are set before InitializeComponent, so anything the XAML reads while
            // loading already finds them; GetRequiredService throws if either is not registered.
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            UserService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
        }
    }
}
