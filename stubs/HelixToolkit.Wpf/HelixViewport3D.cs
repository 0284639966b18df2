// Stand-in for HelixToolkit.Wpf (not served by the package registry here): only the members the add-in's
// SiteMeasurementForm uses, written on WPF's own Viewport3D. Own code, written from the callers.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    /// <summary>A 3D viewport with a perspective camera; Children are the scene's visuals.</summary>
    [ContentProperty("Children")]
    public class HelixViewport3D : ContentControl
    {
        private readonly Viewport3D _viewport = new Viewport3D();
        private readonly PerspectiveCamera _camera = new PerspectiveCamera { FieldOfView = 45 };

        public HelixViewport3D()
        {
            _viewport.Camera = _camera;
            Content = _viewport;
        }

        public Visual3DCollection Children => _viewport.Children;
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowViewCube { get; set; }
        public MouseGesture RotateGesture { get; set; }
        public MouseGesture PanGesture { get; set; }

        /// <summary>Points the camera at the bounds of all visuals, from the south-east and above.</summary>
        public void ZoomExtents(double animationTime)
        {
            Rect3D bounds = Rect3D.Empty;
            foreach (var v in _viewport.Children.OfType<ModelVisual3D>())
                if (v.Content != null) bounds.Union(v.Content.Bounds);
            if (bounds.IsEmpty) return;
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
            double distance = radius / System.Math.Tan(_camera.FieldOfView * System.Math.PI / 360) + radius;
            var dir = new Vector3D(-1, -1, -1);
            dir.Normalize();
            _camera.Position = center - dir * distance;
            _camera.LookDirection = dir * distance;
            _camera.UpDirection = new Vector3D(0, 0, 1);
        }

        /// <summary>Finds the nearest visual hit at a point of the control.</summary>
        public bool FindNearest(Point pt, out Point3D pos, out Vector3D normal, out DependencyObject obj)
        {
            pos = default; normal = default; obj = null;
            if (VisualTreeHelper.HitTest(_viewport, pt) is RayMeshGeometry3DHitTestResult hit)
            {
                pos = hit.PointHit;
                obj = hit.VisualHit;
                var m = hit.MeshHit;
                if (m.Normals.Count > hit.VertexIndex1) normal = m.Normals[hit.VertexIndex1];
                return true;
            }
            return false;
        }
    }

    /// <summary>An ambient light and two directional lights.</summary>
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(80, 80, 80)));
            group.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(1, 1, 1)));
            Content = group;
        }
    }
}
