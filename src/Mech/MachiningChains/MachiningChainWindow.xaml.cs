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
    this.Loaded += OnLoaded;
    this.Unloaded += OnUnloaded;
  }

  /// <summary>
  /// Loaded can fire more than once; removing the handler before adding it keeps a single
  /// subscription. Hiding the window does not unload it, so a project change while it is hidden
  /// still reaches the page.
  /// </summary>
  private void OnLoaded( object sender, RoutedEventArgs e )
  {
    this.MachiningProjectService!.MachiningProjectChanged -= OnServiceProjectChanged;
    this.MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;
    OnServiceProjectChanged( this.MachiningProject, this.MachiningProjectService.MachiningProjectPath );
  }

  private void OnUnloaded( object sender, RoutedEventArgs e )
  {
    this.MachiningProjectService!.MachiningProjectChanged -= OnServiceProjectChanged;
  }

  /// <summary>
  /// Hands the accessors again on each project change, so the page refreshes its base directory
  /// and shows the new project's chain.
  /// </summary>
  private void OnServiceProjectChanged( MachiningProject? project, string? path )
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
