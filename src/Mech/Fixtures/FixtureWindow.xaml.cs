/*
 * A window that builds a FixturePage from the project and user services it receives and adds the
 * page to MainGrid in code. The page is disposed when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.NcMech;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Machinings;
using HiNC_2025_win_desktop.Disp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace HiNC_2025_win_desktop.Mech.Fixtures;

public partial class FixtureWindow : Window
{
    private UserService UserService { get; }
    public LocalProjectService MachiningProjectService { get; }
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject!;
    
    private readonly FixturePage _fixturePage;
    
    public FixtureWindow(LocalProjectService projectService, UserService appService)
    {
        InitializeComponent();

        UserService = appService;
        MachiningProjectService = projectService;

        // 初始化FixturePage
        _fixturePage = new FixturePage(MachiningProjectService, UserService);
        MainGrid.Children.Add(_fixturePage);
        // The page's runner is released with the window.
        Closed += (s, e) => _fixturePage.Dispose();
    }
}
