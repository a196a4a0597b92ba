// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: views, display conduits
// and a display pipeline that records what is drawn instead of drawing it.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle
    {
        Simple,
        ControlPoint,
        X,
    }

    /// <summary>One draw call: the method's name, its colour and a copy of what was drawn.</summary>
    public record DrawRecord(string Method, Color Color, object Geometry);

    public class DisplayMaterial : IDisposable
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; }

        public double Transparency { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>The stand-in's screen: every draw call is kept in Records.</summary>
    public class DisplayPipeline
    {
        public List<DrawRecord> Records { get; } = new();

        private void Record(string method, Color color, object geometry) =>
            Records.Add(new DrawRecord(method, color, geometry is GeometryBase g ? g.Duplicate() : geometry));

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) =>
            Record(nameof(DrawPoint), color, point);

        public void DrawCurve(Curve curve, Color color, int thickness) => Record(nameof(DrawCurve), color, curve);

        public void DrawBrepShaded(Brep brep, DisplayMaterial material) =>
            Record(nameof(DrawBrepShaded), material.Diffuse, brep);

        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Record(nameof(DrawBrepWires), color, brep);

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) =>
            Record(nameof(DrawPolyline), color, new Polyline(polyline));

        public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) =>
            Record(nameof(DrawHatch), hatchColor, hatch);

        public void DrawLines(IEnumerable<Line> lines, Color color) => Record(nameof(DrawLines), color, lines.ToList());
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        /// <summary>The union of the boxes included so far.</summary>
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box)
        {
            BoundingBox union = BoundingBox;
            union.Union(box);
            BoundingBox = union;
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
        {
            Display = display;
            Viewport = viewport;
        }

        public DisplayPipeline Display { get; }

        public RhinoViewport Viewport { get; }
    }

    /// <summary>Enabled conduits are global, as in Rhino, and run in the order they were enabled.</summary>
    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set
            {
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        internal void RunCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);

        internal void RunPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);
    }

    public class RhinoViewport
    {
        /// <summary>The box of the last ZoomBoundingBox call.</summary>
        public BoundingBox ZoomedBox { get; private set; } = BoundingBox.Unset;

        public bool ZoomBoundingBox(BoundingBox box)
        {
            ZoomedBox = box;
            return box.IsValid;
        }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new();

        /// <summary>The pipeline of the last redraw; null before the first one.</summary>
        public DisplayPipeline LastFrame { get; private set; }

        /// <summary>The scene box the conduits gave at the last redraw; outside it Rhino clips.</summary>
        public BoundingBox LastSceneBox { get; private set; }

        /// <summary>Runs every enabled conduit, bounding box first, into a fresh pipeline.</summary>
        public void Redraw()
        {
            List<DisplayConduit> conduits = DisplayConduit.EnabledConduits.ToList();
            var box = new CalculateBoundingBoxEventArgs();
            conduits.ForEach(c => c.RunCalculateBoundingBox(box));
            LastSceneBox = box.BoundingBox;
            var frame = new DisplayPipeline();
            var draw = new DrawEventArgs(frame, ActiveViewport);
            conduits.ForEach(c => c.RunPostDrawObjects(draw));
            LastFrame = frame;
        }
    }
}
