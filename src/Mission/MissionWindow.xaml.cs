/*
 * Loads the mission window's XAML layout and adds no behaviour of its own in code.
 */
using System.Windows;

namespace HiNC_2025_win_desktop.Mission;

public partial class MissionWindow : Window
{
    public MissionWindow()
    {
        InitializeComponent();
    }
}
