/*
 * Keeps one renderer per current OpenGL context, created on first request and cached by context
 * handle. A renderer marked Failed is returned as null, so callers fall back to point display. It
 * tracks GPU resources per asset id, per (asset, crop strength) mask and per (proxy serial,
 * viewport) order. Fail records the message for the conduit and writes it to the command line.
 */
using System.Runtime.InteropServices;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using Rhino;
using Rhino.Geometry;

namespace GaussianSplat.Render;

/// <summary>
/// OpenGL splat renderer, one instance per rendering context.
/// </summary>
internal sealed partial class SplatRenderer
{
    private sealed class GpuAsset
    {
        public uint Buffer;
        public uint Texture;
        public uint ShBuffer;
        public uint ShTexture;
        public int ShTexels;
        public int Count;
        public bool Alive;
    }

    private readonly nint _context;
    private uint _program, _vao;
    private int _uData, _uModelView, _uProj, _uViewport, _uFocal, _uOrtho, _uSplatScale, _uGamma;
    private int _uSH, _uShDegree, _uShTexels, _uCamPos, _uCamDir, _uLocalToBox;
    private int _uMask, _uUseMask, _maxTexels;
    public bool Failed { get; private set; }

    private readonly Dictionary<int, GpuAsset> _assets = new();
    private readonly Dictionary<(int AssetId, CropStrength Strength), (uint Buf, uint Tex, AutoCropResult Src)> _masks = new();
    private readonly Dictionary<(uint, Guid), GpuOrder> _orders = new();

    private SplatRenderer(nint ctx) { _context = ctx; }

    /// <summary>GPU order resource per (proxy serial, viewport).</summary>
    private sealed class GpuOrder
    {
        public uint Vbo;
        public int Capacity;
        public bool Alive;
        public int Version = -1;
    }

    private static readonly Dictionary<nint, SplatRenderer> _byContext = new();

    public static SplatRenderer? ForCurrentContext()
    {
        // Null comes back without caching anything when the GL entry points can't load or no
        // context is current.
        if (!GL.EnsureLoaded()) return null;
        nint ctx = GL.wglGetCurrentContext();
        if (ctx == nint.Zero) return null;
        if (!_byContext.TryGetValue(ctx, out var r))
        {
            r = new SplatRenderer(ctx);
            r.Init();
            _byContext[ctx] = r;
        }
        // A failed renderer stays cached, so later calls return null without running Init again.
        return r.Failed ? null : r;
    }

    private void Fail(string msg)
    {
        Failed = true;
        SplatConduit.LastError = msg;
        RhinoApp.WriteLine("Gaussian Splat: " + msg + " Falling back to point display.");
    }

    /// <summary>
    /// A copy of the keys, so _orders can change while a caller walks this list.
    /// </summary>
    public IEnumerable<(uint Serial, Guid Viewport)> OrderKeys => new List<(uint, Guid)>(_orders.Keys);

    /// <summary>Writes the transform as a column-major 4x4 float matrix.</summary>
    private static unsafe void ToColumnMajor(Transform t, float* m)
    {
        // Element (r, c) goes to index c*4+r, so the translation column (c = 3) lands in
        // m[12..14].
        for (int c = 0; c < 4; c++)
            for (int r = 0; r < 4; r++)
                m[c * 4 + r] = (float)t[r, c];
    }
}
