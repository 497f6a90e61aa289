/*
 * Backs the tool house window: ToolViewModel wraps one milling tool with an integer key and a
 * selection flag that raises PropertyChanged, so bound lists can track checked tools.
 * ToolHouseWindow passes the project's base directory, the project service and the project's tool
 * house to its page control once, in the constructor.
 */
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.UniNc;
using System.ComponentModel;
using System.Windows;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public class ToolViewModel : INotifyPropertyChanged
{
  public int Key { get; set; }
  public Hi.Milling.MillingTools.MillingTool Tool { get; set; } = null!;
  private bool _isSelected;
  public bool IsSelected
  {
    get => _isSelected;
    set
    {
      // Equal values are ignored, so setting the same selection again raises no change
      // notification.
      if ( _isSelected != value )
      {
        _isSelected = value;
        OnPropertyChanged( nameof( IsSelected ) );
      }
    }
  }
  public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
  public virtual void OnPropertyChanged( string propertyName ) => PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
  /// <summary>
  /// Follows ToolHousePage.GetDisplayNote: the tool's Note first, then its abstract note.
  /// </summary>
  public string DisplayNote => ToolHousePage.GetDisplayNote( Tool );
}

public partial class ToolHouseWindow : Window
{
  // 暴露 LocalProjectService
  public Hi.MachiningProcs.LocalProjectService? MachiningProjectService { get; }

  // 保留快捷屬性供內部使用
  public Hi.MachiningProcs.MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject ;

  public ToolHouseWindow( LocalProjectService projectService, UserService appService )
  {
    InitializeComponent();

    MachiningProjectService = projectService;

    // These values are read only once here; nothing in this window pushes later project changes to
    // the page.
    ToolHousePageControl.BaseDirectory = this.MachiningProject?.BaseDirectory;
    ToolHousePageControl.MachiningProjectService = this.MachiningProjectService;

    // A null tool house is not passed on, so the page keeps whatever ToolHouse it already had.
    if ( this.MachiningProjectService?.MachiningToolHouse is not null )
      ToolHousePageControl.ToolHouse = this.MachiningProjectService.MachiningToolHouse;
  }
}
