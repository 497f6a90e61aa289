/*
 * Builds a toolbar holding one menu whose only item is a rendering flag submenu tied to the given
 * engine. Callers refresh the submenu's check boxes through UpdateButtonStates.
 */
using Hi.Disp;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Play;

/// <summary>
/// Hosts the rendering flag submenu for the player's engine.
/// </summary>
public class PlayerExtendedRenderingCanvasToolBar : ToolBar
{
    private readonly RenderingFlagSubmenu _renderingFlagSubmenu;

    public PlayerExtendedRenderingCanvasToolBar(DispEngine dispEngine)
    {
        _renderingFlagSubmenu = new RenderingFlagSubmenu { DispEngine = dispEngine };
        var menu = new Menu();
        menu.Items.Add(_renderingFlagSubmenu);
        Items.Add(menu);
    }

    public void UpdateButtonStates()
    {
        _renderingFlagSubmenu.UpdateCheckBoxStates();
    }
}
