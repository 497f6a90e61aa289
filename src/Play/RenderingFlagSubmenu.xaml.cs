/*
 * Binds a submenu of checkboxes to bits of the rendering-flag array held by the machining-project
 * displayee of the assigned display engine. Assigning a new DispEngine copies every bit into its
 * checkbox through UpdateCheckBoxStates. After that, each check or uncheck writes that one
 * checkbox's state back through UpdateRenderingItem. Each private IsShow property reads and writes
 * one RenderingFlag bit, and falls back to false or a no-op when no engine is set or its displayee
 * is not a MachiningProjectDisplayee. The Heidenhain coordinate item is visible only when the
 * project's CNC brand is Heidenhain.
 */
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Disp;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Play;

/// <summary>
/// RenderingFlagSubmenu.xaml 的互動邏輯
/// </summary>
public partial class RenderingFlagSubmenu : MenuItem
{
    /// <summary>
    /// Set only through the DispEngine property. Every flag property reaches the displayee through
    /// this field, so while it is null all reads give false and all writes do nothing.
    /// </summary>
    private Hi.Disp.DispEngine _dispEngine;
    /// <summary>
    /// The as cast gives null both when no engine is set and when the engine displays something
    /// other than a MachiningProjectDisplayee, and every caller treats the two cases alike.
    /// </summary>
    private MachiningProjectDisplayee MachiningProjectDisplayee => _dispEngine?.Displayee as MachiningProjectDisplayee;
    private MachiningProject MachiningProject => MachiningProjectDisplayee?.MachiningProject;

    // 各顯示旗標存放於 MachiningProjectDisplayee 的 RenderingFlagBitArray
    private bool IsShowMech 
    { 
        // The flag is the only link between a checkbox and its bit, and the flags are not in menu
        // order: the dimension bar is DisplayCaption and the color scale bar IsoScale. Changing a
        // flag here without changing the matching getter or setter splits read and write.
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.Equipment] ?? false;
        // The null check keeps a toggle made before any project is shown from throwing. In that
        // case the checkbox shows a state that is stored nowhere.
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.Equipment] = value; }
    }
    private bool IsShowWorkpieceGeom 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.Workpiece] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.Workpiece] = value; }
    }
    private bool IsShowTool 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.ExclusiveMachiningTool] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.ExclusiveMachiningTool] = value; }
    }
    private bool IsShowFixture 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.ExclusiveFixture] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.ExclusiveFixture] = value; }
    }
    private bool IsShowDimensionBar 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.DisplayCaption] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.DisplayCaption] = value; }
    }
    private bool IsShowColorScaleBar 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.IsoScale] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.IsoScale] = value; }
    }
    private bool IsShowProgramZero 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.ProgramZeroAnchor] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.ProgramZeroAnchor] = value; }
    }
    private bool IsShowIsoCoordinate 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.IsoCoordinate] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.IsoCoordinate] = value; }
    }
    private bool IsShowHeidenhainCoordinate 
    { 
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.HeidenhainCoordinate] ?? false;
        set { if (MachiningProjectDisplayee != null) MachiningProjectDisplayee.RenderingFlagBitArray[(int)RenderingFlag.HeidenhainCoordinate] = value; }
    }

    public DispEngine DispEngine
    {
        get => _dispEngine;
        set
        {
            // Reassigning the same engine skips the refresh, so flags changed elsewhere on that
            // engine reach the checkboxes only through an explicit UpdateCheckBoxStates call.
            if (_dispEngine != value)
            {
                _dispEngine = value;
                UpdateCheckBoxStates();
            }
        }
    }

    public RenderingFlagSubmenu()
    {
        // InitializeComponent must run first because it creates the named checkboxes that
        // SetupEventHandlers subscribes to. Any checked state applied while the markup loads
        // raises its events before the handlers exist, so it writes no flag.
        InitializeComponent();
        SetupEventHandlers();
    }

    /// <summary>
    /// Checked and Unchecked both go to the same handler. That handler reads the checkbox's new
    /// IsChecked rather than the event kind, so one method serves both directions.
    /// </summary>
    private void SetupEventHandlers()
    {
        // 為每個 CheckBox 添加事件處理
        ShowMachineCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowMachineCheckBox);
        ShowMachineCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowMachineCheckBox);

        ShowToolCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowToolCheckBox);
        ShowToolCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowToolCheckBox);

        ShowWorkpieceCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowWorkpieceCheckBox);
        ShowWorkpieceCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowWorkpieceCheckBox);

        ShowFixtureCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowFixtureCheckBox);
        ShowFixtureCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowFixtureCheckBox);

        ShowDimensionBarCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowDimensionBarCheckBox);
        ShowDimensionBarCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowDimensionBarCheckBox);

        ShowColorScaleBarCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowColorScaleBarCheckBox);
        ShowColorScaleBarCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowColorScaleBarCheckBox);

        ShowProgramZeroCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowProgramZeroCheckBox);
        ShowProgramZeroCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowProgramZeroCheckBox);

        ShowIsoCoordinateCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowIsoCoordinateCheckBox);
        ShowIsoCoordinateCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowIsoCoordinateCheckBox);

        // The Heidenhain checkbox stays wired even while its menu item is collapsed, so its flag
        // is still written whenever the checkbox changes.
        ShowHeidenhainCoordinateCheckBox.Checked += (s, e) => UpdateRenderingItem(ShowHeidenhainCoordinateCheckBox);
        ShowHeidenhainCoordinateCheckBox.Unchecked += (s, e) => UpdateRenderingItem(ShowHeidenhainCoordinateCheckBox);
    }

    /// <summary>
    /// 更新所有 CheckBox 的狀態
    /// </summary>
    public void UpdateCheckBoxStates()
    {
        // The displayee is looked up once for the null check below.
        var displayee = MachiningProjectDisplayee;
        // 只有海德漢控制器顯示海德漢坐標選項
        ShowHeidenhainCoordinateMenuItem.Visibility = 
            MachiningProject?.NcEnv?.CncBrand == Hi.Numerical.CncBrand.Heidenhain ? Visibility.Visible : Visibility.Collapsed;

        // The Heidenhain visibility above is set even with no displayee, while the checkboxes keep
        // their previous states when there is none. Setting IsChecked to a different value raises
        // Checked or Unchecked, which runs UpdateRenderingItem and writes the same bit straight
        // back, so this pass leaves the flag array as it was.
        if (displayee != null)
        {
            // 從 MachiningProjectDisplayee 中取得屬性
            ShowMachineCheckBox.IsChecked = IsShowMech;
            ShowToolCheckBox.IsChecked = IsShowTool;
            ShowWorkpieceCheckBox.IsChecked = IsShowWorkpieceGeom;
            ShowFixtureCheckBox.IsChecked = IsShowFixture;
            ShowDimensionBarCheckBox.IsChecked = IsShowDimensionBar;
            ShowColorScaleBarCheckBox.IsChecked = IsShowColorScaleBar;
            ShowProgramZeroCheckBox.IsChecked = IsShowProgramZero;
            ShowIsoCoordinateCheckBox.IsChecked = IsShowIsoCoordinate;
            ShowHeidenhainCoordinateCheckBox.IsChecked = IsShowHeidenhainCoordinate;
        }
    }

    private void UpdateRenderingItem(CheckBox checkBox)
    {
        // Checked before the dispatch, so a change made with no project displayee does nothing at
        // all.
        if (MachiningProjectDisplayee == null) return;
        
        // Checkboxes are told apart by reference, so a checkbox not listed here changes no flag.
        if (checkBox == ShowMachineCheckBox)
        {
            // A null IsChecked, the indeterminate state of a three-state checkbox, is stored as
            // true, so the item is shown.
            IsShowMech = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowToolCheckBox)
        {
            IsShowTool = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowWorkpieceCheckBox)
        {
            IsShowWorkpieceGeom = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowFixtureCheckBox)
        {
            IsShowFixture = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowDimensionBarCheckBox)
        {
            IsShowDimensionBar = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowColorScaleBarCheckBox)
        {
            IsShowColorScaleBar = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowProgramZeroCheckBox)
        {
            IsShowProgramZero = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowIsoCoordinateCheckBox)
        {
            IsShowIsoCoordinate = checkBox.IsChecked ?? true;
        }
        else if (checkBox == ShowHeidenhainCoordinateCheckBox)
        {
            IsShowHeidenhainCoordinate = checkBox.IsChecked ?? true;
        }
    }
}
