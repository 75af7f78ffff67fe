/*
 * Builds the home page's two arc gauges in code and keeps them, the history graph and an update
 * banner in step with the app-wide view model and update service. The constructor draws each gauge
 * as a ring of separate line segments on its canvas and paints the starting values. While the page
 * is loaded, view model property changes repaint the gauges and update state changes refresh the
 * banner. The gauges are never rebuilt after construction; repainting only switches each segment's
 * stroke between the track brush and an active brush.
 */
using System;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using FakeDilation.ViewModels;
using Window = Microsoft.UI.Xaml.Window;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace FakeDilation.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Number of segments in each gauge; with the 270-degree sweep this gives each segment a slot
    /// of 11.25 degrees.
    /// </summary>
    private const int GaugeSegmentCount = 24;
    /// <summary>
    /// Centre x and y of the gauge arc in canvas units; with the radius of 40, points fall between
    /// 12 and 92 on each axis.
    /// </summary>
    private const double GaugeCenter = 52;
    private const double GaugeRadius = 40;
    /// <summary>
    /// Brush for unlit segments; SetGaugeValue also uses it to reset every segment past the active
    /// count.
    /// </summary>
    private static readonly Brush GaugeTrackBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 78, 80, 86));
    private static readonly Brush LuminanceBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 216, 169, 0));
    private readonly Path[] _sendGaugeSegments;
    private readonly Path[] _luminanceGaugeSegments;

    /// <summary>
    /// Resolved from the running App on each access, so the page reads the same view model the app
    /// holds.
    /// </summary>
    public MainViewModel ViewModel => ((App)Microsoft.UI.Xaml.Application.Current).ViewModel;
    public HomePage()
    {
        InitializeComponent();
        _sendGaugeSegments = CreateGauge(SendGaugeCanvas, (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentBrush"]);
        _luminanceGaugeSegments = CreateGauge(LuminanceGaugeCanvas, LuminanceBrush);
        // Paints values already in the view model, since the PropertyChanged handler is attached
        // only once the page loads.
        UpdateGauges();
        Graph.Attach(ViewModel.BrightnessHistory, ViewModel.PupilHistory);
        Loaded += HomePage_Loaded;
        Unloaded += HomePage_Unloaded;
    }

    /// <summary>
    /// Subscriptions made here are removed in HomePage_Unloaded, so a reloaded page handles each
    /// event once; the immediate refreshes pick up changes made while it was unloaded.
    /// </summary>
    private void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        UpdateGauges();
        ((App)Application.Current).Updates.StateChanged += Updates_StateChanged;
        RefreshUpdateBanner();
    }

    private void HomePage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        ((App)Application.Current).Updates.StateChanged -= Updates_StateChanged;
    }


    /// <summary>
    /// Only the progress and brightness properties repaint the gauges; every other property change
    /// is ignored.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.SendProgress)
            or nameof(MainViewModel.SendProgressDisplay)
            or nameof(MainViewModel.LiveBrightness)
            or nameof(MainViewModel.LiveBrightnessDisplay))
        {
            UpdateGauges();
        }
    }

    private void UpdateGauges()
    {
        // SendProgress is treated as a percentage and divided by 100 to give the 0 to 1 fraction
        // SetGaugeValue expects; LiveBrightness is passed unchanged.
        SetGaugeValue(_sendGaugeSegments, ViewModel.SendProgress / 100.0, (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentBrush"]);
        SetGaugeValue(_luminanceGaugeSegments, ViewModel.LiveBrightness, LuminanceBrush);
    }
    private static Path[] CreateGauge(Canvas canvas, Brush activeBrush)
    {
        var paths = new Path[GaugeSegmentCount];
        for (var index = 0; index < GaugeSegmentCount; index++)
        {
            // Each slot is trimmed by 2.5 degrees at both ends, leaving a 6.25-degree stroke and a
            // 5-degree gap. Angles run from 135 to 405 degrees, and y grows downward, so the arc
            // opens at the bottom and passes over the top.
            const double increment = 270.0 / GaugeSegmentCount;
            var startAngle = 135 + increment * index + 2.5;
            var endAngle = 135 + increment * (index + 1) - 2.5;
            var figure = new PathFigure { StartPoint = GaugePoint(startAngle), IsClosed = false };
            // Each segment is a straight chord between its two end points rather than a curve.
            figure.Segments.Add(new LineSegment { Point = GaugePoint(endAngle) });
            var path = new Path
            {
                Data = new PathGeometry { Figures = { figure } },
                Stroke = GaugeTrackBrush,
                StrokeThickness = 6,
                StrokeStartLineCap = PenLineCap.Flat,
                StrokeEndLineCap = PenLineCap.Flat
            };
            canvas.Children.Add(path);
            paths[index] = path;
        }
        return paths;
    }

    private static void SetGaugeValue(Path[] segments, double value, Brush activeBrush)
    {
        // Clamping keeps the count between 0 and the segment count. For example, 0.5 lights 12 of
        // 24 segments, and 0.52 gives 12.48, which rounds to 12.
        var activeCount = (int)Math.Round(Math.Clamp(value, 0, 1) * segments.Length);
        for (var index = 0; index < segments.Length; index++)
            segments[index].Stroke = index < activeCount ? activeBrush : GaugeTrackBrush;
    }

    private static Windows.Foundation.Point GaugePoint(double degrees)
    {
        // Converts degrees to radians and places the point on the circle; 135 degrees gives about
        // (23.7, 80.3).
        var radians = degrees * Math.PI / 180;
        return new Windows.Foundation.Point(GaugeCenter + GaugeRadius * Math.Cos(radians),
            GaugeCenter + GaugeRadius * Math.Sin(radians));
    }

    private void Updates_StateChanged(object? sender, EventArgs e) => RefreshUpdateBanner();
    private void RefreshUpdateBanner()
    {
        var updates = ((App)Application.Current).Updates;
        // Banner visibility follows IsUpdateAvailable on every refresh, but the message is
        // replaced only when a result exists; otherwise the earlier text stays.
        UpdateInfoBar.IsOpen = updates.IsUpdateAvailable;
        if (updates.Result is not null)
            UpdateInfoBar.Message = $"Fake Dilation {updates.Result.LatestVersion} is ready to download.";
    }
    private void ViewUpdate_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).NavigateToAbout();
    private void DebugView_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).ShowDebugWindow();
}
