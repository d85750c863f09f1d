using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Rhino;

namespace GaussianSplat.Render
{
  /// <summary>
  /// Async back-to-front sorter for one splat object.
  ///
  /// Protocol (render thread): Request() publishes the latest pose; the
  /// background task sorts whenever that pose differs from the one already
  /// sorted. TryGetNewer() hands back the freshest finished ordering.
  /// </summary>
  internal sealed class DepthSorter
  {
    /// <summary>
    /// The array is only read here and on the sort task, so the renderer must not write to it while
    /// a sort can be running.
    /// </summary>
    private readonly float[] _positions;    // borrowed (renderer owns it)
    private readonly int _count;

    private readonly object _lock = new();
    private uint[]? _front;                 // sorted index list, fresh off the task
    private uint[]? _back;                  // task's output buffer (swapped with _front)
    /// <summary>
    /// Only the newest request is kept; poses asked for while a sort is running overwrite each
    /// other and only the last one is sorted.
    /// </summary>
    private double[]? _requested;           // pose the task should sort for
    private double[]? _sortedFor;           // pose _front was sorted for
    private bool _running;

    // counting-sort scratch, reused across sorts
    private readonly int[] _counts = new int[65536];
    /// <summary>
    /// The scratch and output buffers are sized from the count on first use and reused after that.
    /// </summary>
    private ushort[]? _keys;
    private float[]? _depths;

    private System.Threading.Tasks.Task _task = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>Version of the latest completed ordering.</summary>
    public int Version { get; private set; }   // starts 0; first sort makes it ≥1

    public DateTime LastUsed { get; set; } = DateTime.UtcNow;

    public DepthSorter(float[] positions, int count)
    {
      _positions = positions;
      _count = count;
    }

    /// <summary>
    /// Kicks a background sort if the pose moved enough. Non-blocking unless
    /// <paramref name="synchronous"/> or no ordering exists yet (first frame),
    /// in which case it sorts on the calling thread.
    /// </summary>
    public void Request(double a, double b, double c, double d, bool synchronous = false)
    {
      var p = new[] { a, b, c, d };
      bool blocking;
      lock (_lock)
      {
        _requested = p;
        if (Same(p, _sortedFor))
          return;
        // With no ordering yet there is nothing to draw, so the first request sorts on the calling
        // thread rather than drawing unsorted.
        blocking = _front == null || synchronous;
        if (!blocking && _running)
          return;     // in flight
        if (!blocking)
          _running = true;
      }

      if (blocking)
      {
        // Waits for any background sort so that two sorts never write the shared scratch buffers
        // at once.
        _task.Wait();
        RunSort(p);
        return;
      }

      _task = Task.Run(() =>
      {
        double[] target;
        // Reads the request again here instead of using p, so a pose that arrived after the task
        // was queued is the one that gets sorted.
        lock (_lock) target = _requested!;
        RunSort(target);
        lock (_lock) _running = false;

        // Nudge a redraw once the ordering lands.
        RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
      });
    }

    /// <summary>
    /// If a newer ordering is available and the caller's uploaded version is
    /// stale, invokes <paramref name="upload"/> with the new indices and
    /// returns true. Render thread.
    /// </summary>
    public bool TryGetNewer(int haveVersion, Action<uint[]> upload)
    {
      lock (_lock)
      {
        if (_front == null || Version == haveVersion)
          return false;
        // Hand the renderer the current ordering while holding the lock —
        // the task can't swap buffers until we return.
        upload(_front);
        return true;
      }
    }

    private void RunSort(double[] p)
    {
      int n = _count;
      _back ??= new uint[n];
      _keys ??= new ushort[n];
      _depths ??= new float[n];

      float ax = (float)p[0], ay = (float)p[1], az = (float)p[2], aw = (float)p[3];

      // depth = dot(pos, axis) + aw. Non-finite depths are left out of the
      // range and take key 0, the far end.
      float[] pos = _positions;
      float dmin = float.MaxValue, dmax = float.MinValue;
      for (int i = 0, j = 0; i < n; i++, j += 3)
      {
        float depth = ax * pos[j] + ay * pos[j + 1] + az * pos[j + 2] + aw;
        if (!float.IsFinite(depth))
        { _depths[i] = -float.MaxValue / 2; continue; }
        _depths[i] = depth;
        if (depth < dmin) dmin = depth;
        if (depth > dmax) dmax = depth;
      }
      float range = dmax - dmin;
      // If every depth is equal the range is 0 and inv is 0, so every key is 0 and the order stays
      // the index order.
      float inv = range > 0 ? 65535f / range : 0f;
      Array.Clear(_counts);
      for (int i = 0; i < n; i++)
      {
        float d = _depths[i];
        // Depths map linearly onto 0 to 65535; for example dmin 2, dmax 10 and depth 6 give (6 −
        // 2) × 65535 / 8 = 32767.
        int key = (int)((d - dmin) * inv);
        if (key < 0) key = 0; else if (key > 65535) key = 65535;
        _keys[i] = (ushort)key;
        _counts[key]++;
      }
      int acc = 0;
      for (int k = 0; k < 65536; k++)
      {
        // Prefix sum: each bucket now holds the first output slot for its key, so the ordering
        // runs from low depth to high.
        int c = _counts[k]; _counts[k] = acc; acc += c;
      }
      for (int i = 0; i < n; i++)
        _back[_counts[_keys![i]]++] = (uint)i;

      lock (_lock)
      {
        (_front, _back) = (_back, _front);
        _sortedFor = p;
        Version++;
      }
    }

    /// <summary>
    /// Pose test: the axis directions must agree (cosine ≥ 0.99999) AND the
    /// normalized offsets must match within a relative 1e-6, so a pure zoom
    /// move (direction unchanged) still re-sorts.
    /// </summary>
    private static bool Same(double[]? x, double[]? y)
    {
      if (x == null || y == null) return false;
      double dot = x[0] * y[0] + x[1] * y[1] + x[2] * y[2];
      double lx = Math.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]);
      double ly = Math.Sqrt(y[0] * y[0] + y[1] * y[1] + y[2] * y[2]);
      // A zero axis never counts as the same pose, so it always asks for a new sort.
      if (lx == 0 || ly == 0) return false;
      if (dot / (lx * ly) < 0.99999) return false;
      return Math.Abs((x[3] / lx) - (y[3] / ly))
        <= 1e-6 * Math.Max(1.0, Math.Abs(x[3] / lx));
    }
  }
}
