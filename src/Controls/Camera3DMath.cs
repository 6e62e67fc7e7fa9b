using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace FuelMapTuner.Controls;

// Pure Media3D maths: view and projection matrices for a perspective camera and point projection.
public static class Camera3DMath
{
    // World-to-view transform: columns are the camera's right / up / backward axes.
    public static Matrix3D GetViewMatrix(PerspectiveCamera camera)
    {
        // w points opposite the look direction, so in view space the camera looks down -z
        // (right-handed).
        var w = -camera.LookDirection;
        w.Normalize();
        // If UpDirection is parallel to LookDirection, the cross product is zero and normalising
        // it gives NaN components.
        var u = Vector3D.CrossProduct(camera.UpDirection, w);
        u.Normalize();
        var v = Vector3D.CrossProduct(w, u);
        var p = (Vector3D)camera.Position;
        // The translation is minus the rotated camera position, so the camera itself maps to the
        // origin.
        var tx = -Vector3D.DotProduct(u, p);
        var ty = -Vector3D.DotProduct(v, p);
        var tz = -Vector3D.DotProduct(w, p);
        return new Matrix3D(
            u.X, v.X, w.X, 0,
            u.Y, v.Y, w.Y, 0,
            u.Z, v.Z, w.Z, 0,
            tx, ty, tz, 1);
    }

    public static Matrix3D GetProjectionMatrix(PerspectiveCamera camera, double aspect)
    {
        var fovRad = camera.FieldOfView * Math.PI / 180.0;
        // A non-positive near plane becomes 0.125 and an infinite far plane becomes 1000, so the
        // depth term a stays finite.
        var n = camera.NearPlaneDistance <= 0 ? 0.125 : camera.NearPlaneDistance;
        var f = double.IsInfinity(camera.FarPlaneDistance) ? 1000.0 : camera.FarPlaneDistance;
        var tanFy = 1.0 / Math.Tan(fovRad / 2.0);
        var tanFx = aspect * tanFy;
        // Example: n 0.125, f 1000 gives a ≈ -1.000125.
        var a = f / (n - f);
        // z row maps view depth into (0..1): zero at the near plane, one at the far plane.
        return new Matrix3D(
            tanFy, 0, 0, 0,
            0, tanFx, 0, 0,
            0, 0, a, -1,
            0, 0, n * a, 0);
    }

    public static Point? Project(Point3D p, Matrix3D view, Matrix3D proj, double width, double height)
    {
        var cam = view.Transform(new Point4D(p.X, p.Y, p.Z, 1));
        var clip = proj.Transform(cam);
        // W equals minus the view-space z, so points at or behind the camera plane return null
        // rather than mirrored coordinates.
        if (clip.W <= 0) return null;
        var ndcX = clip.X / clip.W;
        var ndcY = clip.Y / clip.W;
        // NDC y points up while screen y points down, hence the flip. NDC x of -1 maps to 0 and +1
        // maps to width.
        return new Point((ndcX * 0.5 + 0.5) * width, (0.5 - ndcY * 0.5) * height);
    }
}
