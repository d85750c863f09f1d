namespace GaussianSplat.Data;
using Rhino.Geometry;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Decoded splat data. Shared read-only between all proxy objects that reference the
/// same file, so document instancing costs no extra memory.
/// </summary>
public sealed class SplatAsset
{
    /// <summary>
    /// Shared across all instances; Interlocked keeps ids unique when assets are created on
    /// background threads.
    /// </summary>
    static int _nextId;
    /// <summary>
    /// Built lazily on first use; the ??= is not locked, so concurrent first calls may each build a
    /// cloud.
    /// </summary>
    PointCloud? _cloud;
    readonly System.Collections.Generic.Dictionary<CropStrength, Task<AutoCropResult>> _autoCrop = new();

    public int Id { get; } = Interlocked.Increment(ref _nextId);
    public string Path { get; }
    public SplatData Data { get; }

    public SplatAsset(string path, SplatData data) { Path = path; Data = data; }

    /// <summary>Coloured point cloud fallback for hosts without point-splat support.</summary>
    public PointCloud FallbackCloud => _cloud ??= Data.ToPointCloud();

    /// <summary>Background floater detection, started once per strength on a worker thread.
    /// Null until the result is ready and <paramref name="wait"/> is false.</summary>
    public AutoCropResult? GetAutoCrop(CropStrength strength, bool wait)
    {
        Task<AutoCropResult> task;
        // The lock ensures only one task is started per strength even when several objects ask at
        // once.
        lock (_autoCrop)
        {
            if (!_autoCrop.TryGetValue(strength, out var t))
            {
                t = Task.Run(() => AutoCrop.Compute(Data, strength));
                // Non-waiting callers get null now, so a redraw is queued when the task finishes
                // so the result is picked up.
                if (!wait) t.ContinueWith(_ => Rhino.RhinoApp.InvokeOnUiThread(
                    new System.Action(() => Rhino.RhinoDoc.ActiveDoc?.Views.Redraw())));
                _autoCrop[strength] = t;
            }
            task = t;
        }
        // Blocks until done and rethrows a failure wrapped in AggregateException.
        if (wait) return task.Result;
        // A faulted or cancelled task stays cached and keeps returning null here.
        return task.IsCompletedSuccessfully ? task.Result : null;
    }
}
