// Stand-in for the OxyPlot.Wpf package, which the registry here does not serve.
// It holds the one member HighspeedMonitor uses (PlotView.Model) and draws nothing;
// on Windows the real OxyPlot.Wpf package is referenced instead.
using System.Windows.Controls;
using System.Windows.Markup;
using OxyPlot;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
    }
}
