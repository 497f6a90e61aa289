using Hi.HiNcKits;
using Hi.Mech;
using Hi.MachiningProcs;
using System.Windows;
using HiNC_2025_win_desktop.Common;

namespace HiNC_2025_win_desktop.Mech.MachiningChains;

public partial class MachiningChainWindow : Window
{
  public LocalProjectService? MachiningProjectService { get; }

  public MachiningProject? MachiningProject => this.MachiningProjectService?.MachiningProject;

  public UserService UserService { get; }

  public MachiningChainWindow( LocalProjectService projectService, UserService appService )
  {
    InitializeComponent();
    this.HideOnClose();

    this.MachiningProjectService = projectService;
    this.UserService = appService;
    // The window is a singleton that hides on close, so each project change hands the accessors
    // again: the page then shows the new chain and opens its dialogs in the new project's folder.
    projectService.MachiningProjectChanged += ( project, path ) => HandAccessors();
    HandAccessors();
  }

  private void HandAccessors()
  {
    // Getter and setter both assume the service is set; the constructor always assigns it before
    // this call.
    MachiningChainPageControl.SetMachiningChainAccessors(
      getter: () => this.MachiningProjectService!.MachiningChain,
      setter: ( chain ) =>
      {
        // Without equipment the new chain is ignored, yet the page still refreshes from the
        // getter.
        if ( this.MachiningProjectService!.MachiningEquipment is not null )
          this.MachiningProjectService.MachiningChain = chain;
      }
    );
  }
}
