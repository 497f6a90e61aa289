/*
 * Shows and edits a machining chain that lives elsewhere: the page never stores the chain itself
 * and reaches it only through a getter and setter pair handed in by SetMachiningChainAccessors.
 * The constructor takes its services from App.ServiceProvider and sets up ObjectManagementButton
 * to load and save `.mt` files into ManagementPanel. UpdateGui rebuilds the panel's form from
 * whatever the getter returns at that moment. It runs when accessors are handed in, when an object
 * is loaded or stored, and when the GUI mode menu item is clicked.
 */
using Hi.Common;
using Hi.HiNcKits;
using Hi.Mech;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Common;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Mech.MachiningChains;

public partial class MachiningChainPage : UserControl
{
  /// <summary>
  /// Both stay null until SetMachiningChainAccessors runs, so UpdateGui shows the "no machine tool"
  /// text until then.
  /// </summary>
  private Func<IMachiningChain?>? _targetObjectGetter;
  private Action<IMachiningChain?>? _targetObjectSetter;

  private LocalProjectService MachiningProjectService { get; }
  public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
  public UserService UserService { get; }

  public MachiningChainPage()
  {
    // 從 DI 解析 UserService 和 LocalProjectService
    this.UserService = App.ServiceProvider.GetRequiredService<UserService>();
    // GetRequiredService throws if the type was not registered, so the page cannot be built
    // without both services.
    this.MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

    InitializeComponent();
    // This must follow InitializeComponent, because ObjectManagementButton and ManagementPanel are
    // created by the XAML it loads.
    InitializeObjectManagementButton();
  }

  public void SetMachiningChainAccessors( Func<IMachiningChain?> getter, Action<IMachiningChain?> setter )
  {
    this._targetObjectGetter = getter;
    this._targetObjectSetter = setter;

    // The constructor read BaseDirectory from whatever project existed then, possibly giving "",
    // so it is refreshed here for the current project.
    if ( this.MachiningProject is not null && this.ObjectManagementButton is not null )
      this.ObjectManagementButton.BaseDirectory = this.MachiningProject.BaseDirectory;

    if ( this.ObjectManagementButton is not null )
    {
      // The lambda reads the field at call time, so the button always asks for the chain through
      // the latest accessor.
      this.ObjectManagementButton.TargetObjectGetter = () => this._targetObjectGetter?.Invoke();
      this.ObjectManagementButton.TargetObjectSetter = ( obj ) =>
      {
        // A loaded object that is not an IMachiningChain is dropped: nothing is stored and the
        // form is not rebuilt.
        if ( obj is IMachiningChain chain )
        {
          this._targetObjectSetter?.Invoke( chain );
          UpdateGui();
        }
      };
    }

    // This renders once so the panel reflects the new accessors right away.
    UpdateGui();
  }

  private void InitializeObjectManagementButton()
  {
    this.ObjectManagementButton.FileExtension = ".mt";
    this.ObjectManagementButton.FileDescription = "Machine Tool Files (*.mt)|*.mt|All Files (*.*)|*.*";
    this.ObjectManagementButton.LoadType = typeof( Hi.Mech.IMachiningChain );
    this.ObjectManagementButton.BaseDirectory = this.MachiningProject?.BaseDirectory ?? "";
    this.ObjectManagementButton.EditorPanel = this.ManagementPanel;

    this.ObjectManagementButton.ObjectLoaded += ( obj ) => { UpdateGui(); };

    // Leaving text mode through this menu item rebuilds the form over the panel.
    this.ObjectManagementButton.GuiModeMenuItem.Click += ( s, e ) => { UpdateGui(); };
  }

  private void UpdateGui()
  {
    // When the panel holds a text editor (text mode), rebuilding would replace it, so nothing is
    // done.
    if ( this.ObjectManagementButton.EditorPanel?.Content is ICSharpCode.AvalonEdit.TextEditor )
      return;

    var mainBorder = new Border
    {
      BorderBrush = System.Windows.Media.Brushes.LightGray,
      BorderThickness = new Thickness( 1 ),
    };

    var mainStackPanel = new StackPanel
    {
      Margin = new Thickness( 10 ),
      Orientation = System.Windows.Controls.Orientation.Vertical,
    };
    mainBorder.Child = mainStackPanel;

    // The target is read once for layout, while the text box handlers below call the getter again
    // on every edit.
    var target = this._targetObjectGetter?.Invoke();

    if ( target is null )
    {
      var noToolTextBlock = new TextBlock
      {
        Text = (string)Application.Current.FindResource( "MachiningChain_NoMachineToolLoaded" ) ?? "No Machine Tool loaded",
        FontStyle = System.Windows.FontStyles.Italic,
        Foreground = System.Windows.Media.Brushes.Gray,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness( 0, 20, 0, 0 ),
      };
      mainStackPanel.Children.Add( noToolTextBlock );
    }
    else
    {
      // Only chains implementing INameNote get Name and Note fields; any other chain shows just
      // its type line.
      if ( target is Hi.Common.INameNote noteMachine )
      {
        var namePanel = new DockPanel { Margin = new Thickness( 0, 0, 0, 10 ) };
        var nameLabel = new TextBlock
        {
          Text = (string)Application.Current.FindResource( "Common_Name" ) ?? "Name:",
          FontWeight = System.Windows.FontWeights.Bold,
          Width = 80,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness( 0, 0, 10, 0 ),
        };
        DockPanel.SetDock( nameLabel, Dock.Left );
        namePanel.Children.Add( nameLabel );

        var nameTextBox = new TextBox
        {
          Text = noteMachine.Name ?? "",
          VerticalAlignment = VerticalAlignment.Center,
        };
        nameTextBox.TextChanged += ( s, e ) =>
        {
          // Each keystroke writes straight into the chain returned by the getter now, which is not
          // necessarily the object the box was filled from.
          if ( this._targetObjectGetter?.Invoke() is Hi.Common.INameNote noteObject )
            noteObject.Name = nameTextBox.Text;
        };
        namePanel.Children.Add( nameTextBox );
        mainStackPanel.Children.Add( namePanel );

        var notePanel = new DockPanel { Margin = new Thickness( 0, 0, 0, 10 ) };
        var noteLabel = new TextBlock
        {
          Text = (string)Application.Current.FindResource( "Common_Note" ) ?? "Note:",
          FontWeight = System.Windows.FontWeights.Bold,
          Width = 80,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness( 0, 0, 10, 0 ),
        };
        DockPanel.SetDock( noteLabel, Dock.Left );
        notePanel.Children.Add( noteLabel );

        var noteTextBox = new TextBox
        {
          Text = noteMachine.Note ?? "",
          TextWrapping = TextWrapping.Wrap,
          AcceptsReturn = true,
          MinHeight = 60,
          MaxHeight = 200,
          VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
          VerticalAlignment = VerticalAlignment.Center,
        };
        noteTextBox.TextChanged += ( s, e ) =>
        {
          if ( this._targetObjectGetter?.Invoke() is Hi.Common.INameNote noteObject )
            noteObject.Note = noteTextBox.Text;
        };
        notePanel.Children.Add( noteTextBox );
        mainStackPanel.Children.Add( notePanel );
      }

      var typeTextBlock = new TextBlock
      {
        Text = "Type: " + target.GetType().Name,
        FontStyle = System.Windows.FontStyles.Italic,
        Foreground = System.Windows.Media.Brushes.Gray,
        Margin = new Thickness( 0, 10, 0, 0 ),
      };
      mainStackPanel.Children.Add( typeTextBlock );
    }

    // The whole panel content is replaced on each call, so earlier text boxes and their handlers
    // are discarded.
    this.ManagementPanel.Content = mainBorder;
  }
}
