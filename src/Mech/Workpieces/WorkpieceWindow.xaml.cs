/*
 * Window that creates a WorkpiecePage from the project and user services passed to its
 * constructor, places it in MainGrid and disposes it when the window closes.
 */
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.Workpieces
{

  public partial class WorkpieceWindow : Window
  {
    private readonly WorkpiecePage _workpiecePage;

    // ========= 成员属性 =========
    private UserService UserService { get; }
    public LocalProjectService MachiningProjectService { get; }
    /// <summary>
    /// Null when no project service was passed.
    /// </summary>
    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;

    // ========= 窗口初始化 =========
    public WorkpieceWindow(LocalProjectService projectService, UserService appService)
    {
      InitializeComponent();
      // Both services are stored before the page is built, because the page is created from these
      // properties.
      this.UserService = appService;
      this.MachiningProjectService = projectService;

      // 创建 WorkpiecePage 并加载到 MainGrid
      _workpiecePage = new WorkpiecePage(MachiningProjectService, UserService);
      this.MainGrid.Children.Add(_workpiecePage);
      // The page's runner is released with the window.
      Closed += (s, e) => _workpiecePage.Dispose();
    }
  }
}
