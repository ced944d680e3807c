/*
 * Shows a 3D scene through an orthographic camera that the user can orbit, pan and zoom with the
 * mouse. Camera state lives in three fields, target, lookDirection and upDirection, plus the
 * camera's Width. Each change to them goes through UpdateCamera, which places the camera 10 units
 * behind the target. Mouse handlers wired in the constructor set the orbit or pan flag on button
 * press and capture the mouse. They turn each move into a delta since the previous position and
 * clear both flags on release. Only Orbit raises the orientation-changed handlers.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Media.Media3D;

using System.Windows.Input;
namespace Accounts;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

/// <summary>
/// A WPF control showing a 3D preview that the user can orbit, pan and zoom
/// with the mouse.
/// </summary>
internal sealed class ViewCubeControl : Grid
{
    private const Double MarkerSize = 0.02;
    private const Int32  MeshLimit = 6000;
    private const Double OrbitDegreesPerPixel = 0.5;
    private readonly Viewport3D viewport;
    private readonly OrthographicCamera camera;
    private readonly ModelVisual3D modelVisual;
    private Point3D target;
    private Vector3D lookDirection;
    private Vector3D upDirection;
    private Double viewWidth;
    private Point lastMousePosition;
    private Boolean isOrbiting;
    private Boolean isPanning;
    private Action orientationChanged;
    private readonly ModelVisual3D overlayVisual;
    private Boolean hasPreview;

    /// <summary>
    /// Adds the handler without a lock: if another thread replaced the delegate between the read
    /// and the exchange, CompareExchange returns the newer value and the combine is retried.
    /// </summary>
    public void AddOrientationChangedHandler(Action handler)
    {
        Action current = orientationChanged;
        Action previous;
        do
        {
            previous = current;
            Action combined = (Action)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref orientationChanged, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Same retry loop as adding, using Delegate.Remove; removing a handler that is not subscribed
    /// leaves the list unchanged.
    /// </summary>
    public void RemoveOrientationChangedHandler(Action handler)
    {
        Action current = orientationChanged;
        Action previous;
        do
        {
            previous = current;
            Action reduced = (Action)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref orientationChanged, reduced, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>Builds the 3D view with its camera and light.</summary>
    public ViewCubeControl()
    {
        viewport = new Viewport3D
        {
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        camera = new OrthographicCamera
        {
            NearPlaneDistance = 0.001,
            FarPlaneDistance = 100.0
        };
        modelVisual = new ModelVisual3D();
        lookDirection = new Vector3D(0, 0, -1);
        upDirection = new Vector3D(0, 1, 0);
        // Default visible width in model units, reused by SetViewPreset to reset the zoom.
        viewWidth = 0.6;
        overlayVisual = new ModelVisual3D();
        this.Background = Brushes.White;
        ClipToBounds = true;
        viewport.Camera = camera;
        camera.Width = viewWidth;
        UpdateCamera();

        // Only ambient light is used, so each surface shows its own colour evenly whichever way
        // the camera faces.
        viewport.Children.Add(new ModelVisual3D
        {
            Content = new AmbientLight(Colors.White)
        });
        viewport.Children.Add(modelVisual);
        Children.Add(viewport);

        MouseWheel += HandleMouseWheel;
        MouseDown += HandleMouseDown;
        MouseUp += HandleMouseUp;
        MouseMove += HandleMouseMove;
    }

    /// <summary>Zooms toward the cursor, one fixed step per wheel notch.</summary>
    public new void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Wheel forward (positive delta) divides the width by 1.2 to zoom in; wheel back
        // multiplies it by 1.2. Example: a width of 0.6 becomes 0.5 after one forward notch.
        ZoomAt(e.GetPosition(this), e.Delta > 0 ? 0.8333333333333334 : 1.2000000000000000);
        e.Handled = true;
    }

    /// <summary>
    /// Starts an orbit (left button, or Shift+middle) or a pan (middle button).
    /// </summary>
    public new void OnMouseDown(MouseButtonEventArgs e)
    {
        Boolean shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // The left button, or the middle button with Shift, orbits; the middle button alone pans.
        // Other buttons return without capturing the mouse.
        isOrbiting = e.ChangedButton == MouseButton.Left ||
                 (e.ChangedButton == MouseButton.Middle && shift);
        isPanning = e.ChangedButton == MouseButton.Middle && !shift;

        if (!isOrbiting && !isPanning)
        {
            return;
        }

        lastMousePosition = e.GetPosition(this);
        // Capture keeps move and up events coming while the cursor is dragged outside the control.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>Drops the current models from the view.</summary>
    public void ClearModels()
    {
        modelVisual.Content = null;
        overlayVisual.Content = null;
    }

    /// <summary>Points the camera along one of the named views and resets the zoom.</summary>
    public void SetViewPreset(String preset)
    {
        // Any preset name not listed, including "Front", looks along -Z with Y up. The target is
        // not reset, so a pan offset carries over to the new view.
        switch (preset)
        {
            case "Top":
                SetOrientation(new Vector3D(0, -1, 0), new Vector3D(0, 0, -1));
                break;
            case "Side":
                SetOrientation(new Vector3D(-1, 0, 0), new Vector3D(0, 1, 0));
                break;
            case "3D":
                SetOrientation(new Vector3D(-0.55, -0.45, -0.7), new Vector3D(0, 1, 0));
                break;
            default:
                SetOrientation(new Vector3D(0, 0, -1), new Vector3D(0, 1, 0));
                break;
        }

        camera.Width = viewWidth;
        UpdateCamera();
    }

    private void SetOrientation(Vector3D look, Vector3D up)
    {
        // Up is rebuilt as right × look, so it ends up exactly perpendicular to look even when the
        // given up is not. look and up must not be parallel, or the cross product is zero and
        // cannot be normalized.
        look.Normalize();
        Vector3D right = Vector3D.CrossProduct(look, up);
        right.Normalize();
        lookDirection = look;
        upDirection = Vector3D.CrossProduct(right, look);
    }

    private Vector3D CameraRight
    {
        get
        {
            // Recomputed from the current look and up on every use, so it follows each orbit.
            Vector3D right = Vector3D.CrossProduct(lookDirection, upDirection);
            right.Normalize();
            return right;
        }
    }

    private void UpdateCamera()
    {
        // With an orthographic camera the distance does not change the image size; it only has to
        // keep the scene between the near and far planes.
        camera.Position = target - lookDirection * 10;
        camera.LookDirection = lookDirection;
        camera.UpDirection = upDirection;
    }

    /// <summary>Orbits the view around its target by the mouse delta since the last event.</summary>
    private void Orbit(Double dx, Double dy)
    {
        Matrix3D rotation = Matrix3D.Identity;
        // Yaw turns about world Y, so horizontal drags never tilt the horizon. Example: dragging
        // 20 pixels right turns the view -10 degrees.
        rotation.Rotate(new Quaternion(new Vector3D(0, 1, 0), -dx * OrbitDegreesPerPixel));
        // Pitch turns about the camera's right axis after the yaw has been applied to it, so
        // vertical drags tilt the view about its current side axis.
        rotation.Rotate(new Quaternion(rotation.Transform(CameraRight), -dy * OrbitDegreesPerPixel));
        Vector3D look = rotation.Transform(lookDirection);
        Vector3D up = rotation.Transform(upDirection);
        // Renormalizing keeps rounding from slowly shrinking or stretching the direction vectors
        // over many drags.
        look.Normalize();
        up.Normalize();
        lookDirection = look;
        upDirection = up;
        UpdateCamera();
        orientationChanged?.Invoke();
    }

    /// <summary>Pans the view by the mouse delta since the last event.</summary>
    private void Pan(Double dx, Double dy)
    {
        // World units per screen pixel. Example: a width of 0.6 over a 300 pixel control gives
        // 0.002, so a 50 pixel drag moves the target by 0.1.
        Double scale = camera.Width / Math.Max(this.ActualWidth, 1.0);
        // The target moves against the drag horizontally and with it vertically, because screen Y
        // grows downward; the scene appears to follow the cursor.
        target = target + -CameraRight * (dx * scale) + upDirection * (dy * scale);
        UpdateCamera();
    }

    /// <summary>
    /// Zooms the view toward the given point by <paramref name="factor"/>.
    /// </summary>
    private void ZoomAt(Point position, Double factor)
    {
        Double oldWidth = camera.Width;
        Double width = Math.Max(this.ActualWidth, 1.0);
        Double height = Math.Max(this.ActualHeight, 1.0);
        // Cursor offset from the view centre as a fraction of the control size, from -0.5 to 0.5,
        // with up positive.
        Double offsetX = position.X / width - 0.5;
        Double offsetY = 0.5 - position.Y / height;
        // Width is clamped to the range 0.01 to 20; at a limit the width does not change and the
        // target stays put.
        Double newWidth = Math.Max(0.01, Math.Min(20.0, oldWidth * factor));
        // Shifts the target so the point under the cursor stays fixed. The vertical term is scaled
        // by height / width because the camera's Width sets only the horizontal extent. Example:
        // at the right edge, zooming 0.6 to 0.5 moves the target 0.05 to the right.
        target = target + CameraRight * (offsetX * (oldWidth - newWidth)) + upDirection * (offsetY * (oldWidth - newWidth)) * (height / width);
        camera.Width = newWidth;
        UpdateCamera();
    }
    /// <summary>
    /// Adds a small axis-aligned octahedron - a stand-in for a sphere, cheap to
    /// build and plenty round at this size.
    /// </summary>
    /// <param name="mesh">The mesh the octahedron's eight triangles are added to.</param>
    /// <param name="center">The sphere's center.</param>
    /// <param name="radius">The sphere's radius.</param>
    private static void AddOctahedron(MeshGeometry3D mesh, Point3D center, Double radius)
    {
        // Indices are offset by the existing vertex count, so several octahedra can share one
        // mesh; each call adds 6 positions and 24 indices.
        Int32 start = mesh.Positions.Count;
        mesh.Positions.Add(new Point3D(center.X + radius, center.Y, center.Z));
        mesh.Positions.Add(new Point3D(center.X - radius, center.Y, center.Z));
        mesh.Positions.Add(new Point3D(center.X, center.Y + radius, center.Z));
        mesh.Positions.Add(new Point3D(center.X, center.Y - radius, center.Z));
        mesh.Positions.Add(new Point3D(center.X, center.Y, center.Z + radius));
        mesh.Positions.Add(new Point3D(center.X, center.Y, center.Z - radius));

        // Vertices 0 to 3 form the ±X and ±Y ring, 4 is the +Z tip and 5 is the -Z tip; the first
        // four triangles form the +Z half and the last four the -Z half.
        Int32[] indices =
        {
            0, 2, 4,
            2, 1, 4,
            1, 3, 4,
            3, 0, 4,
            2, 0, 5,
            1, 2, 5,
            3, 1, 5,
            0, 3, 5
        };

        foreach (Int32 index in indices)
        {
            mesh.TriangleIndices.Add(start + index);
        }
    }
    private static readonly Color AccentColor = Color.FromRgb(200, 70, 10);

    private static readonly Color NeutralColor = Color.FromRgb(90, 110, 140);

    private void HandleMouseWheel(Object sender, MouseWheelEventArgs e) => OnMouseWheel(e);
    private void HandleMouseDown(Object sender, MouseButtonEventArgs e) => OnMouseDown(e);
    private void HandleMouseUp(Object sender, MouseButtonEventArgs e)
    {
        // Releasing any button ends both orbit and pan.
        isOrbiting = isPanning = false;
        ReleaseMouseCapture();
    }
    private void HandleMouseMove(Object sender, MouseEventArgs e)
    {
        if (!isOrbiting && !isPanning)
        {
            return;
        }

        Point position = e.GetPosition(this);
        Double dx = position.X - lastMousePosition.X;
        Double dy = position.Y - lastMousePosition.Y;
        // The stored position is updated before acting, so each delta covers only the movement
        // since the previous event.
        lastMousePosition = position;

        if (isOrbiting)
        {
            Orbit(dx, dy);
        }
        else
        {
            Pan(dx, dy);
        }
    }
}
