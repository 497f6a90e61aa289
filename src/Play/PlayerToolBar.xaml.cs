/*
 * Starts the open project's PacePlayer when the play control fires, and does nothing while the
 * project has no player. The project service is resolved from App.ServiceProvider when the toolbar
 * is constructed, so the provider must exist before any PlayerToolBar is created.
 */
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Play;

/// <summary>
/// The player's controls, through the open project's PacePlayer.
/// </summary>
public partial class PlayerToolBar : ToolBar
{
    private LocalProjectService MachiningProjectService { get; } = App.ServiceProvider.GetRequiredService<LocalProjectService>();

    public PlayerToolBar()
    {
        InitializeComponent();
    }

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        MachiningProjectService.PacePlayer?.Start();
    }
}
