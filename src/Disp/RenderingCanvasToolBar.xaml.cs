/*
 * Toolbar whose view buttons forward to the display engine assigned through DispEngine, and with
 * no engine assigned every handler does nothing. Front, right, top and isometric each call one
 * preset. Back, left and bottom are reached by setting the opposite preset and then turning the
 * view around.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using Hi.Disp;

namespace HiNC_2025_win_desktop.Disp
{
    public partial class RenderingCanvasToolBar : System.Windows.Controls.ToolBar
    {
        private DispEngine? _dispEngine;
        public DispEngine? DispEngine
        {
            get => _dispEngine;
            set
            {
                // Only stores the engine; the handlers read the field on each click, so a
                // replacement takes effect on the next selection.
                _dispEngine = value;
            }
        }
        public RenderingCanvasToolBar()
        {
            InitializeComponent();
        }

        private void OnFrontViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToFrontView();
        }

        private void OnBackViewSelected(object sender, RoutedEventArgs e)
        {
            // The turn is applied to the front preset, not to whatever view was current.
            _dispEngine?.SetViewToFrontView();
            _dispEngine?.TurnBackView();
        }

        private void OnRightViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToRightView();
        }

        private void OnLeftViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToRightView();
            _dispEngine?.TurnBackView();
        }

        private void OnTopViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToTopView();
        }

        private void OnBottomViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToTopView();
            _dispEngine?.TurnBackView();
        }

        private void OnIsometricViewSelected(object sender, RoutedEventArgs e)
        {
            _dispEngine?.SetViewToIsometricView();
        }
    }
}
