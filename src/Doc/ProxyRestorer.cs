/*
 * Queues plain meshes that carry splat metadata as Rhino adds them to any document, then replaces
 * each one with a SplatProxyObject built from a copy of its mesh. The queue is not drained inside
 * the add event; it is drained when a document finishes opening or when Rhino goes idle.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GaussianSplat.Doc
{
    // The proxy keeps a real Mesh for document serialization.
    // On reopen Rhino would resurrect that as a plain Mesh; this swaps it back to SplatProxyObject.
    internal static class ProxyRestorer
    {
        /// <summary>
        /// Each entry holds the document's runtime serial number, not the document itself.
        /// ProcessPending looks the document up again and drops any entry whose document or object
        /// no longer resolves.
        /// </summary>
        private static readonly Queue<(uint docSerial, Guid id)> _pending = new Queue<(uint, Guid)>();

        public static void Enable()
        {
            RhinoDoc.AddRhinoObject += OnAdd;
            RhinoDoc.EndOpenDocument += (_, _) => ProcessPending();
            RhinoApp.Idle += (_, _) => ProcessPending();
        }

        private static void OnAdd(object sender, RhinoObjectEventArgs e)
        {
            var obj = e.TheObject;
            if (obj is SplatProxyObject) return;
            if (obj.ObjectType != ObjectType.Mesh) return;
            if (!SplatProxyObject.HasSplatMetadata(obj)) return;
            _pending.Enqueue((obj.Document.RuntimeSerialNumber, obj.Id));
        }

        private static void ProcessPending()
        {
            if (_pending.Count == 0) return;
            var done = new HashSet<RhinoDoc>();
            while (_pending.Count > 0)
            {
                var (docSerial, id) = _pending.Dequeue();
                var doc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
                var ro = doc?.Objects.FindId(id);
                if (ro == null || ro is SplatProxyObject) continue;
                if (!(ro.Geometry is Mesh mesh)) continue;

                var replacement = new SplatProxyObject(mesh.DuplicateMesh());
                if (doc.Objects.Replace(new ObjRef(ro), replacement))
                    done.Add(doc);
            }
            // Each document is redrawn once, after the whole queue is drained, and only if at
            // least one replace in it succeeded.
            foreach (var d in done) d.Views.Redraw();
        }
    }
}
