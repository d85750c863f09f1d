/*
 * Keeps one decoded SplatAsset per file path, with paths compared case-insensitively. One lock
 * guards three tables: loaded assets, loads in progress, and failed paths. GetOrBeginLoad returns
 * the cached asset, or starts a background load and returns null; that task stores the asset or
 * marks the path failed, then clears its pending entry and redraws the active document. Add stores
 * data loaded elsewhere and clears any failure mark. Invalidate drops both, so the next request
 * loads the file again.
 */
namespace GaussianSplat.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Loads and shares decoded splat files by absolute path. Loading happens on a background
/// task so the Rhino UI thread stays responsive on large scenes.
/// </summary>
public static class SplatCache
{
    static readonly Dictionary<string, SplatAsset> _assets =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Task> _loading =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);
    static readonly object _lock = new();

    /// <summary>
    /// The reader is chosen by lowercase extension. Any other extension throws
    /// NotSupportedException, which the background load records as a failure.
    /// </summary>
    public static SplatData LoadFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".spz" => IO.SpzReader.Read(path),
            ".ply" => IO.PlyReader.Read(path),
            _ => throw new NotSupportedException($"Unsupported splat file '{ext}'."),
        };
    }

    public static string Normalize(string path) => Path.GetFullPath(path);

    public static SplatAsset Add(string path, SplatData data)
    {
        // Only Add converts the path to a full path; the other lookups use the path as given, so
        // callers must pass the same full path for entries to match.
        path = Normalize(path);
        var asset = new SplatAsset(path, data);
        lock (_lock)
        {
            _assets[path] = asset;
            _failed.Remove(path);
        }
        return asset;
    }

    /// <summary>Returns the cached asset, or null while it is still loading.
    /// The first call for a file starts the background load.</summary>
    public static SplatAsset? GetOrBeginLoad(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (_lock)
        {
            if (_assets.TryGetValue(path, out var a)) return a;
            // A failed path stays failed until Add or Invalidate clears it, and a path that is
            // already loading does not start a second task.
            if (_failed.Contains(path) || _loading.ContainsKey(path)) return null;
            // A missing file is marked failed at once, so it is reported a single time; later
            // calls stop at the failure check above.
            if (!File.Exists(path))
            {
                _failed.Add(path);
                Rhino.RhinoApp.WriteLine($"Gaussian Splat: source file not found: {path}");
                return null;
            }
            _loading[path] = Task.Run(() =>
            {
                try
                {
                    var data = LoadFile(path);
                    // The lock is taken again inside the task because the outer lock is released
                    // as soon as this method returns, long before the load finishes.
                    lock (_lock) _assets[path] = new SplatAsset(path, data);
                }
                catch (Exception ex)
                {
                    lock (_lock) _failed.Add(path);
                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                        Rhino.RhinoApp.WriteLine($"Gaussian Splat: failed to load {path}: {ex.Message}")));
                }
                finally
                {
                    // This runs on success and failure alike, so the pending entry is cleared. The
                    // redraw lets draw code that polls this cache pick up the asset or stop
                    // waiting.
                    lock (_lock) _loading.Remove(path);
                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw()));
                }
            });
            return null;
        }
    }

    public static SplatAsset? TryGet(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Never starts a load, and returns null for unknown, loading or failed paths.
        lock (_lock) return _assets.TryGetValue(path, out var a) ? a : null;
    }

    public static void Invalidate(string path)
    {
        lock (_lock)
        {
            _assets.Remove(path);
            _failed.Remove(path);
        }
    }
}
