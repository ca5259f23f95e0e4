// STAND-IN for the DevExpress gauges StateIndicatorControl, which no registry here serves: a plain
// WPF control that draws a lamp, green for StateIndex 1 and red for any other state.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/gauges", "DevExpress.Xpf.Gauges")]

namespace DevExpress.Xpf.Gauges
{
    public class StateIndicatorControl : Control
    {
        public static readonly DependencyProperty StateIndexProperty = DependencyProperty.Register(
            "StateIndex", typeof(int), typeof(StateIndicatorControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        public int StateIndex
        {
            get { return (int)GetValue(StateIndexProperty); }
            set { SetValue(StateIndexProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double radius = System.Math.Min(ActualWidth, ActualHeight) / 2;
            drawingContext.DrawEllipse(StateIndex == 1 ? Brushes.Green : Brushes.Red, null, new Point(ActualWidth / 2, ActualHeight / 2), radius, radius);
        }
    }
}
