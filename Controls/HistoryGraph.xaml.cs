/*
 * Draws two polylines from the attached collections, rebuilding both whenever either collection
 * changes or the plot resizes.
 */
using System;
using System.Collections.ObjectModel;

using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace FakeDilation.Controls;

/// <summary>
/// A minimal two-line plot for brightness (0-1) and pupil (0-1).
/// </summary>
public sealed partial class HistoryGraph : UserControl
{
    public HistoryGraph() => InitializeComponent();
    ObservableCollection<double>? _brightness, _pupil;

    /// <summary>
    /// Nothing is drawn until this is called; it draws once immediately.
    /// </summary>
    public void Attach(ObservableCollection<double> brightness, ObservableCollection<double> pupil)
    {
        _brightness = brightness;
        _pupil = pupil;

        brightness.CollectionChanged += Changed;
        pupil.CollectionChanged += Changed;
        Redraw();
    }

    void Changed(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Redraw();

    void Plot_SizeChanged(object s, Microsoft.UI.Xaml.SizeChangedEventArgs e) => Redraw();

    void Redraw()
    {
        // Waits until both collections are attached and the plot has a positive width.
        if (_brightness == null || _pupil == null || Plot.ActualWidth <= 0) return;

        BrightnessLine.Points = MakePoints(_brightness);
        PupilLine.Points = MakePoints(_pupil);
    }

    PointCollection MakePoints(System.Collections.Generic.IReadOnlyList<double> values)
    {
        var pc = new PointCollection();
        if (values.Count == 0) return pc;

        // Leaves a 5-pixel margin on every side.
        double w = Math.Max(0, Plot.ActualWidth - 10);
        double h = Math.Max(0, Plot.ActualHeight - 10);

        for (int i = 0; i < values.Count; i++)
        {
            // Spreads points evenly across the width. For example, a plot width of 210 gives w =
            // 200, so three values land at x = 5, 105 and 205. A single value sits at the right
            // edge.
            double x = 5 + (values.Count == 1 ? w : w * i / (values.Count - 1));
            // Values outside 0 to 1 are clamped, so 1 lands at the top (y = 5).
            double y = 5 + h * (1 - Math.Clamp(values[i], 0, 1)); // 0 at bottom
            pc.Add(new Point(x, y));
        }
        return pc;
    }
}
