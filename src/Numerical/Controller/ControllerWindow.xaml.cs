using Hi.Disp.Flag;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Disp;
using System.Windows;
using HiNC_2025_win_desktop.Common;

namespace HiNC_2025_win_desktop.Numerical.Controller;

public partial class ControllerWindow : Window
{
    public ControllerWindow(LocalProjectService projectService)
    {
        InitializeComponent();
        this.HideOnClose();

        // The ISO coordinate entry is drawn, so the table's selected row is shown in the scene.
        var displayee = new MachiningProjectDisplayee(projectService);
        displayee.RenderingFlagBitArray[(int)RenderingFlag.IsoCoordinate] = true;
        MainCanvas.DispEngine.Displayee = displayee;
    }
}
