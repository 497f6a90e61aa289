// Stand-in for the engine's WPF rendering control: a plain panel that owns a DispEngine and draws
// nothing.
using System.Windows.Controls;
using Hi.Disp;

namespace Hi.WpfPlus.Disp
{
    public class RenderingCanvas : Grid
    {
        public DispEngine DispEngine { get; } = new DispEngine();
    }
}
