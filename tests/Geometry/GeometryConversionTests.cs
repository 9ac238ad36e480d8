using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Tests.Geometry;

public class GeometryConversionTests
{
    private static readonly ScreenRect Desktop = new(new ScreenPoint(-1920, 0), new ScreenSize(3840, 1080));

    [Fact]
    public void A_placement_stretches_each_axis_to_fill_its_content_area_and_maps_points_and_rects_both_ways()
    {
        var placement = Placement.Fill(Desktop, new OverlayRect(new OverlayPoint(100, 50), new OverlaySize(384, 216)));

        Assert.Equal(new OverlayRect(new OverlayPoint(100, 50), new OverlaySize(384, 216)), placement.ToOverlay(Desktop));
        Assert.Equal(new OverlayRect(new OverlayPoint(292, 50), new OverlaySize(192, 216)), placement.ToOverlay(new ScreenRect(new ScreenPoint(0, 0), new ScreenSize(1920, 1080))));
        Assert.Equal(new ScreenPoint(0, 270), placement.ToScreen(new OverlayPoint(292, 104)));
        Assert.Equal(new MirroredRegionOffset(100, -10), placement.ToMirroredRegionOffset(new OverlayOffset(10, -2)));
    }

    [Fact]
    public void Screen_and_mirrored_region_coordinates_differ_by_the_region_corner_only()
    {
        var point = new ScreenPoint(500, 300);
        var region = new ScreenRect(new ScreenPoint(200, 100), new ScreenSize(10, 10));

        Assert.Equal(new MirroredRegionPoint(300, 200), point.ToMirroredRegionPoint(region));
        Assert.Equal(point, point.ToMirroredRegionPoint(region).ToScreenPoint(region));
        Assert.Equal(new MirroredRegionOffset(300, 200), (point - region.TopLeft).ToMirroredRegionOffset());
    }

    [Fact]
    public void Lerp_steps_scale_and_content_corner_while_keeping_the_mirrored_region()
    {
        var from = Placement.Fill(Desktop, new OverlayRect(new OverlayPoint(0, 0), new OverlaySize(3840, 1080)));
        var to = Placement.Fill(Desktop, new OverlayRect(new OverlayPoint(100, 100), new OverlaySize(1920, 540)));

        var halfway = Placement.Lerp(from, to, 0.5);

        Assert.Equal(Desktop, halfway.MirroredRegion);
        Assert.Equal(new OverlayPoint(50, 50), halfway.ContentTopLeft);
        Assert.Equal(0.75, halfway.Scale.Horizontal);
    }

    [Fact]
    public void The_virtual_screen_finds_the_monitor_of_a_point_or_window_including_in_the_gaps()
    {
        var left = new Monitor(new ScreenRect(new ScreenPoint(0, 0), new ScreenSize(1920, 1080)), default, IsPrimary: true);
        var right = new Monitor(new ScreenRect(new ScreenPoint(1920, 0), new ScreenSize(1280, 720)), default, IsPrimary: false);
        var screen = new VirtualScreen(ScreenRect.FromEdges(0, 0, 3200, 1080), [left, right]);

        Assert.Equal(right, screen.MonitorAt(new ScreenPoint(2000, 100)));
        Assert.Equal(right, screen.MonitorAt(new ScreenPoint(3000, 1000)));
        Assert.Equal(left, screen.MonitorOf(new ScreenRect(new ScreenPoint(1800, 0), new ScreenSize(200, 100))));
        Assert.Equal(right, screen.MonitorOf(new ScreenRect(new ScreenPoint(3300, 2000), new ScreenSize(50, 50))));
        Assert.Equal(ScreenRect.FromEdges(0, 0, 3200, 720), screen.CoveredCore);
        Assert.Equal(left, screen.PrimaryMonitor);
    }
}
