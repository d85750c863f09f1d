// Stand-in for RhinoCommon's display (Rhino.Display): one 640 x 480 perspective view over a Rhino3dm
// ViewportInfo. A redraw clears the OpenGL frame of the opengl32 stand-in (when it gives a context),
// calls each object's OnDraw, the enabled conduits' PostDrawObjects, then DrawForeground; points and
// lines are drawn on the CPU over what OpenGL drew.
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
  public enum PointStyle { X = 3, RoundSimple = 8 }

  /// <summary>Has none of Rhino's members; the plug-in reads them by reflection and falls back.</summary>
  public class DisplayPipelineAttributes
  {
  }

  public class DrawEventArgs : EventArgs
  {
    internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc) { Display = display; Viewport = viewport; RhinoDoc = doc; }
    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
    public RhinoDoc RhinoDoc { get; }
  }

  public abstract class DisplayConduit
  {
    internal static readonly List<DisplayConduit> Active = new();

    public bool Enabled
    {
      get => Active.Contains(this);
      set { Active.Remove(this); if (value) Active.Add(this); }
    }

    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    internal void PostDraw(DrawEventArgs e) => PostDrawObjects(e);
    internal void Foreground(DrawEventArgs e) => DrawForeground(e);
  }

  public sealed class RhinoViewport
  {
    internal readonly ViewportInfo Info = new();

    internal RhinoViewport(RhinoView view)
    {
      ParentView = view;
      Info.ChangeToPerspectiveProjection(50, true, 50);
      Info.SetScreenPort(new Rectangle(0, 0, RhinoView.Width, RhinoView.Height));
      Info.FrustumAspect = (double)RhinoView.Width / RhinoView.Height;
      Info.SetCameraLocation(new Point3d(30, -40, 25));
      Info.SetCameraDirection(new Vector3d(-30, 40, -25));
      Info.SetCameraUp(Vector3d.ZAxis);
    }

    public Guid Id { get; } = Guid.NewGuid();
    public RhinoView ParentView { get; }

    public Point2d WorldToClient(Point3d worldPoint)
    {
      var p = Info.GetXform(CoordinateSystem.World, CoordinateSystem.Screen) * worldPoint;
      return new Point2d(p.X, p.Y);
    }

    /// <summary>The line through the view pixel, from the far plane to the near plane.</summary>
    public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
    {
      worldLine = Info.GetFrustumLine(screenX, screenY);
      return worldLine.IsValid;
    }
  }

  public sealed class RhinoView
  {
    /// <summary>
    /// The view is always 640 by 480 pixels in this stub, whereas a Rhino view takes its size from
    /// its window.
    /// </summary>
    internal const int Width = 640, Height = 480;
    private static readonly Color Background = Color.FromArgb(160, 160, 160);
    /// <summary>The last frame, RGBA, top row first.</summary>
    internal readonly byte[] Frame = new byte[Width * Height * 4];
    /// <summary>What the CPU drew this frame, as ARGB; 0 where nothing was drawn.</summary>
    internal readonly int[] Overlay = new int[Width * Height];

    internal RhinoView(RhinoDoc doc)
    {
      Document = doc;
      ActiveViewport = new RhinoViewport(this);
    }

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }

    public void Redraw()
    {
      var scene = SceneBox(false);
      if (scene.IsValid) ActiveViewport.Info.SetFrustumNearFar(scene);
      bool openGL = NativeFrame.Begin(Background);
      Array.Clear(Overlay);
      try
      {
        var e = new DrawEventArgs(new DisplayPipeline(this, openGL), ActiveViewport, Document);
        foreach (var obj in Document.Objects) if (obj.Visible) obj.Draw(e);
        foreach (var conduit in DisplayConduit.Active.ToList()) conduit.PostDraw(e);
        foreach (var conduit in DisplayConduit.Active.ToList()) conduit.Foreground(e);
      }
      finally
      {
        if (openGL) NativeFrame.End(Frame);
      }
      for (int i = 0; i < Overlay.Length; i++)
      {
        var c = Overlay[i] != 0 ? Color.FromArgb(Overlay[i]) : openGL ? Color.Empty : Background;
        if (c.IsEmpty) continue;
        Frame[i * 4] = c.R; Frame[i * 4 + 1] = c.G; Frame[i * 4 + 2] = c.B; Frame[i * 4 + 3] = 255;
      }
    }

    /// <summary>Zoom Extents: fits the visible objects.</summary>
    internal void ZoomExtents()
    {
      var scene = SceneBox(true);
      if (!scene.IsValid) return;
      ActiveViewport.Info.Extents(ActiveViewport.Info.CameraAngle, scene);
      Redraw();
    }

    internal void CaptureToFile(string path)
    {
      Redraw();
      var raw = new MemoryStream();
      for (int y = 0; y < Height; y++)
      {
        raw.WriteByte(0);
        raw.Write(Frame, y * Width * 4, Width * 4);
      }
      var idat = new MemoryStream();
      using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) raw.WriteTo(z);
      var header = new byte[13];
      System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, Width);
      System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
      header[8] = 8; header[9] = 6; // 8 bits a channel, RGBA
      using var png = File.Create(path);
      png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
      WriteChunk(png, "IHDR", header);
      WriteChunk(png, "IDAT", idat.ToArray());
      WriteChunk(png, "IEND", Array.Empty<byte>());
    }

    private BoundingBox SceneBox(bool visibleOnly)
    {
      var box = BoundingBox.Empty;
      foreach (var obj in Document.Objects)
        if (!visibleOnly || obj.Visible) box.Union(obj.Geometry.GetBoundingBox(true));
      return box;
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
      var typeAndData = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
      var number = new byte[4];
      System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
      png.Write(number);
      png.Write(typeAndData);
      uint crc = 0xFFFFFFFF;
      foreach (var b in typeAndData)
      {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
      png.Write(number);
    }
  }

  public sealed class DisplayPipeline
  {
    private readonly RhinoView _view;
    private readonly Stack<Transform> _model = new();
    private readonly Transform _worldToCamera, _worldToScreen;

    internal DisplayPipeline(RhinoView view, bool openGL)
    {
      _view = view;
      IsOpenGL = openGL;
      _model.Push(Transform.Identity);
      _worldToCamera = view.ActiveViewport.Info.GetXform(CoordinateSystem.World, CoordinateSystem.Camera);
      _worldToScreen = view.ActiveViewport.Info.GetXform(CoordinateSystem.World, CoordinateSystem.Screen);
    }

    /// <summary>True when the opengl32 stand-in gave this frame an OpenGL context.</summary>
    public bool IsOpenGL { get; }
    /// <summary>
    /// Always false in this stub, so no frame counts as dynamic, unlike Rhino, which gives true
    /// while a view is being moved interactively.
    /// </summary>
    public bool IsDynamicDisplay => false;
    public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new();

    /// <summary>Column-major, as OpenGL takes it.</summary>
    public float[] GetOpenGLWorldToCamera(bool includeModelTransform) =>
      ColumnMajor(includeModelTransform ? _worldToCamera * _model.Peek() : _worldToCamera);

    /// <summary>The OpenGL projection of the view's frustum (near to z = -1, far to z = +1), column-major.</summary>
    public float[] GetOpenGLCameraToClip()
    {
      var info = _view.ActiveViewport.Info;
      info.GetFrustum(out var l, out var r, out var b, out var t, out var n, out var f);
      var p = new Transform();
      if (info.IsPerspectiveProjection)
      {
        p.M00 = 2 * n / (r - l); p.M02 = (r + l) / (r - l);
        p.M11 = 2 * n / (t - b); p.M12 = (t + b) / (t - b);
        p.M22 = -(f + n) / (f - n); p.M23 = -2 * f * n / (f - n);
        p.M32 = -1;
      }
      else
      {
        p.M00 = 2 / (r - l); p.M03 = -(r + l) / (r - l);
        p.M11 = 2 / (t - b); p.M13 = -(t + b) / (t - b);
        p.M22 = -2 / (f - n); p.M23 = -(f + n) / (f - n);
        p.M33 = 1;
      }
      return ColumnMajor(p);
    }

    public void PushModelTransform(Transform xform) => _model.Push(_model.Peek() * xform);
    public void PopModelTransform() => _model.Pop();

    public void DrawPointCloud(PointCloud cloud, int size)
    {
      foreach (var item in cloud)
        if (Project(item.Location, out var s)) Square(s, size, item.Color);
    }

    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
    {
      if (!Project(point, out var s)) return;
      int x = (int)Math.Round(s.X), y = (int)Math.Round(s.Y);
      for (int dy = -radius; dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
        {
          bool on = style switch
          {
            PointStyle.X => Math.Abs(dx) == Math.Abs(dy),
            PointStyle.RoundSimple => dx * dx + dy * dy <= radius * radius,
            _ => true,
          };
          if (on) Plot(x + dx, y + dy, color);
        }
    }

    public void DrawLine(Point3d from, Point3d to, Color color, int thickness)
    {
      // A line is dropped whole in this stub when either end lies behind the camera, while Rhino
      // clips such a line and still draws its visible part.
      if (!Project(from, out var a) || !Project(to, out var b)) return;
      int steps = (int)Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) + 1;
      for (int i = 0; i <= steps; i++)
        Square(a + (b - a) * ((double)i / steps), thickness, color);
    }

    private bool Project(Point3d point, out Point2d screen)
    {
      var world = _model.Peek() * point;
      var s = _worldToScreen * world;
      screen = new Point2d(s.X, s.Y);
      return (_worldToCamera * world).Z < 0;
    }

    private void Square(Point2d center, int size, Color color)
    {
      int x0 = (int)Math.Round(center.X - size / 2.0), y0 = (int)Math.Round(center.Y - size / 2.0);
      for (int y = y0; y < y0 + Math.Max(size, 1); y++)
        for (int x = x0; x < x0 + Math.Max(size, 1); x++) Plot(x, y, color);
    }

    private void Plot(int x, int y, Color color)
    {
      if (x >= 0 && y >= 0 && x < RhinoView.Width && y < RhinoView.Height)
        _view.Overlay[y * RhinoView.Width + x] = Color.FromArgb(255, color).ToArgb();
    }

    private static float[] ColumnMajor(Transform t)
    {
      var m = new float[16];
      for (int c = 0; c < 4; c++)
        for (int r = 0; r < 4; r++) m[c * 4 + r] = (float)t[r, c];
      return m;
    }
  }

  /// <summary>The frame held by the opengl32 stand-in.</summary>
  internal static class NativeFrame
  {
    private static bool _missing;

    [DllImport("opengl32.dll")]
    private static extern int standin_begin_frame(int width, int height, float red, float green, float blue);

    [DllImport("opengl32.dll")]
    private static extern void standin_end_frame(byte[] rgba);

    internal static bool Begin(Color background)
    {
      if (_missing) return false;
      try { return standin_begin_frame(RhinoView.Width, RhinoView.Height, background.R / 255f, background.G / 255f, background.B / 255f) != 0; }
      catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { _missing = true; return false; }
    }

    /// <summary>Reads the frame back, turning OpenGL's bottom-up rows top-down.</summary>
    internal static void End(byte[] frame)
    {
      var rgba = new byte[frame.Length];
      standin_end_frame(rgba);
      int row = RhinoView.Width * 4;
      for (int y = 0; y < RhinoView.Height; y++)
        Buffer.BlockCopy(rgba, (RhinoView.Height - 1 - y) * row, frame, y * row, row);
    }
  }
}
