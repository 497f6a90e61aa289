using Hi.Disp;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Disp;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Play;

/// <summary>
/// The main window's content: the project's scene and the selected step's values.
/// </summary>
public partial class PlayerPanel : UserControl
{
    public DispEngine DispEngine => RenderCanvas.DispEngine;

    public PlayerPanel()
    {
        InitializeComponent();
        DispEngine.Displayee = new MachiningProjectDisplayee(App.ServiceProvider.GetRequiredService<LocalProjectService>());
    }
}
