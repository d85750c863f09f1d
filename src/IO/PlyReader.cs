/*
 * Parses a PLY header into elements and typed properties, then decodes the vertex element into a
 * SplatData. ReadHeader records each scalar property's byte offset and the element stride; the
 * binary path uses these to slice fixed-size records. The ASCII path instead reads one token per
 * property in declaration order. Elements declared before vertex are skipped, and those after it
 * are never read. Emit turns one record's values into position, colour, opacity, scale and
 * rotation, and EmitSh copies the higher-order SH values. Bounds are computed once at the end.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GaussianSplat.Data;

namespace GaussianSplat.IO
{
    /// <summary>
    /// Reads Gaussian-splat PLY files (INRIA/3DGS convention): vertex element carrying
    /// position, f_dc_0..2 (SH DC), opacity (logit), scale_0..2 (ln), rot_0..3 (wxyz quaternion),
    /// optionally f_rest_* higher-order SH in channel-major order. ASCII and binary (LE/BE).
    /// </summary>
    public static class PlyReader
    {
        // ---------------- header model ----------------

        private enum Format { Ascii, BinaryLE, BinaryBE }

        /// <summary>
        /// Offset and Size are set only for scalar properties. A list property adds nothing to the
        /// stride and marks its element with HasList.
        /// </summary>
        private sealed class Property { public string Name; public string Type; public int Size; public int Offset; public bool IsList; }
        private sealed class Element { public string Name; public long Count; public int Stride; public List<Property> Props = new List<Property>(); public bool HasList; }
        /// <summary>
        /// DataOffset is the stream position just past the end_header line. A header without a
        /// format line leaves Format at its default, Ascii.
        /// </summary>
        private sealed class Header { public Format Format; public List<Element> Elements = new List<Element>(); public long DataOffset; }

        // ---------------- public ----------------

        public static bool IsSplatPly(string path)
        {
            // Only the header is read. Any failure, such as a bad header or an unknown property
            // type, yields false instead of an exception.
            try
            {
                using var s = File.OpenRead(path);
                var h = ReadHeader(s);
                var v = h.Elements.Find(e => e.Name == "vertex");
                return v != null && Has(v, "scale_0") && Has(v, "rot_0") && Has(v, "opacity");
            }
            catch { return false; }
        }

        private static bool Has(Element e, string name) => e.Props.Exists(p => p.Name == name);

        public static SplatData Read(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            var header = ReadHeader(fs);

            var vertex = header.Elements.Find(e => e.Name == "vertex") ?? throw new InvalidDataException("PLY has no 'vertex' element.");
            if (vertex.Count > 357_913_941L) throw new InvalidDataException("Too many splats.");

            fs.Position = header.DataOffset;

            // skip non-vertex elements (ASCII line by line, binary by exact size)
            AsciiTokens at = header.Format == Format.Ascii ? new AsciiTokens(fs) : null;
            // Elements are stored in header order, so only those declared before vertex need
            // skipping. The loop stops at vertex, and nothing after it is consumed.
            foreach (var e in header.Elements)
            {
                if (ReferenceEquals(e, vertex)) break;
                if (header.Format == Format.Ascii)
                {
                    // ASCII skipping assumes each item of the element occupies exactly one line.
                    for (long i = 0; i < e.Count; i++) at.SkipLine();
                }
                else
                {
                    // A binary element with list properties has a per-item size that is known only
                    // by reading it, so it cannot be skipped by stride.
                    if (e.HasList) throw new InvalidDataException($"Unsupported list element '{e.Name}' before vertex data.");
                    // For example, an element of 100 items with stride 12 advances the stream by
                    // 1200 bytes.
                    fs.Position += e.Count * e.Stride;
                }
            }

            // The cast stays within int range because of the count limit checked above.
            int n = (int)vertex.Count;
            var data = new SplatData(n);

            // Idx returns -1 for a missing property. Positions are required, while every other
            // group falls back to defaults in Emit.
            int ix = Idx(vertex, "x"), iy = Idx(vertex, "y"), iz = Idx(vertex, "z");
            if (ix < 0 || iy < 0 || iz < 0) throw new InvalidDataException("PLY vertex has no x/y/z.");

            int idc0 = Idx(vertex, "f_dc_0"), idc1 = Idx(vertex, "f_dc_1"), idc2 = Idx(vertex, "f_dc_2");
            int ir = Idx(vertex, "red"), ig = Idx(vertex, "green"), ib = Idx(vertex, "blue");
            int iop = Idx(vertex, "opacity");
            int is0 = Idx(vertex, "scale_0"), is1 = Idx(vertex, "scale_1"), is2 = Idx(vertex, "scale_2");
            int iq0 = Idx(vertex, "rot_0"), iq1 = Idx(vertex, "rot_1"), iq2 = Idx(vertex, "rot_2"), iq3 = Idx(vertex, "rot_3");
            // A group is used only when all of its members are present. A file with scale_0 and
            // scale_1 but no scale_2 therefore gets default scales.
            bool hasDc = idc0 >= 0 && idc1 >= 0 && idc2 >= 0;
            bool hasRgb = ir >= 0 && ig >= 0 && ib >= 0;
            bool hasScale = is0 >= 0 && is1 >= 0 && is2 >= 0;
            bool hasRot = iq0 >= 0 && iq1 >= 0 && iq2 >= 0 && iq3 >= 0;

            // SH: count f_rest_*
            int restCount = 0;
            while (Idx(vertex, "f_rest_" + restCount) >= 0) restCount++;
            // The thresholds are three channels times 3, 8 and 15 values. For example, 45 rest
            // fields select degree 3, and 30 select degree 2.
            int shDeg = restCount >= 45 ? 3 : restCount >= 24 ? 2 : restCount >= 9 ? 1 : 0;
            data.AllocateSh(shDeg);
            int coeffs = data.ShCoeffs;
            // file is channel-major: [R c0..cK, G c0..cK, B c0..cK]; our storage is per-coefficient-major
            int restPerChannel = restCount / 3;
            // restIdx[c * 3 + ch] holds the property index for coefficient c of channel ch. With
            // 45 rest fields, restPerChannel is 15, so coefficient 2 of channel 1 maps to
            // f_rest_17.
            var restIdx = new int[coeffs * 3];
            for (int c = 0; c < coeffs; c++)
                for (int ch = 0; ch < 3; ch++)
                    restIdx[c * 3 + ch] = Idx(vertex, "f_rest_" + (ch * restPerChannel + c));

            if (header.Format == Format.Ascii)
            {
                // Values are taken token by token in property order, so one record may span
                // several lines or share a line with another record.
                int propCount = vertex.Props.Count;
                var vals = new double[propCount];
                for (int i = 0; i < n; i++)
                {
                    for (int p = 0; p < propCount; p++)
                        vals[p] = at.NextDouble();
                    Emit(data, i, vals, vertex.Props, ix, iy, iz, hasDc, idc0, idc1, idc2, hasRgb, ir, ig, ib, iop, hasScale, is0, is1, is2, hasRot, iq0, iq1, iq2, iq3);
                    EmitSh(data, i, vals, restIdx);
                }
            }
            else
            {
                if (vertex.HasList) throw new InvalidDataException("List properties in vertex element are not supported.");
                bool le = header.Format == Format.BinaryLE;
                int stride = vertex.Stride;
                // Records are read 16384 at a time into one reused buffer. With a 62-byte stride,
                // that is 1,015,808 bytes per read.
                const int Chunk = 16384;
                var buf = new byte[stride * Chunk];
                var vals = new double[vertex.Props.Count];
                int i = 0;
                while (i < n)
                {
                    int batch = Math.Min(Chunk, n - i);
                    // The last batch may be partial: 40000 vertices are read as 16384, 16384 and
                    // 7232.
                    ReadExactly(fs, buf, batch * stride);
                    for (int k = 0; k < batch; k++, i++)
                    {
                        // Each record is a stride-long slice, and every property is decoded at its
                        // header offset, so declaration order fixes the byte layout.
                        var span = new ReadOnlySpan<byte>(buf, k * stride, stride);
                        for (int p = 0; p < vertex.Props.Count; p++)
                        {
                            var pr = vertex.Props[p];
                            vals[p] = ReadScalar(span.Slice(pr.Offset, pr.Size), pr.Type, le);
                        }
                        Emit(data, i, vals, vertex.Props, ix, iy, iz, hasDc, idc0, idc1, idc2, hasRgb, ir, ig, ib, iop, hasScale, is0, is1, is2, hasRot, iq0, iq1, iq2, iq3);
                        EmitSh(data, i, vals, restIdx);
                    }
                }
            }

            data.ComputeBounds();
            return data;
        }

        // ---------------- record building ----------------

        private static void Emit(SplatData data, int i, double[] v, List<Property> props,
            int ix, int iy, int iz,
            bool hasDc, int idc0, int idc1, int idc2,
            bool hasRgb, int ir, int ig, int ib,
            int iop, bool hasScale, int is0, int is1, int is2,
            bool hasRot, int iq0, int iq1, int iq2, int iq3)
        {
            // Colour prefers the f_dc triple, converted as 0.5 + ShC0 * dc, so a zero coefficient
            // gives 0.5. Otherwise red/green/blue are normalised by their type. With neither
            // present, the splat is white.
            float r = 1f, g = 1f, b = 1f;
            if (hasDc)
            {
                r = 0.5f + SplatData.ShC0 * (float)v[idc0];
                g = 0.5f + SplatData.ShC0 * (float)v[idc1];
                b = 0.5f + SplatData.ShC0 * (float)v[idc2];
            }
            else if (hasRgb)
            {
                // props[ir] supplies the declared type, so a uchar 255 becomes 1.0 while float
                // colours pass through unchanged.
                r = Norm(v[ir], props[ir].Type);
                g = Norm(v[ig], props[ig].Type);
                b = Norm(v[ib], props[ib].Type);
            }

            // Opacity is stored as a logit and mapped through Sigmoid. A missing opacity means
            // fully opaque.
            float a = iop >= 0 ? SplatData.Sigmoid((float)v[iop]) : 1f;

            // Scales are stored as natural logs. A stored -4.6 gives about 0.01, which matches the
            // default used when the scale group is absent.
            float sx = 0.01f, sy = 0.01f, sz = 0.01f;
            if (hasScale)
            {
                sx = MathF.Exp((float)v[is0]);
                sy = MathF.Exp((float)v[is1]);
                sz = MathF.Exp((float)v[is2]);
            }

            // The default is the identity rotation, with w = 1.
            float qw = 1f, qx = 0f, qy = 0f, qz = 0f;
            if (hasRot) // PLY stores rot_0..3 = w,x,y,z (not normalized guaranteed)
            {
                qw = (float)v[iq0];
                qx = (float)v[iq1];
                qy = (float)v[iq2];
                qz = (float)v[iq3];
            }

            data.Set(i,
                (float)v[ix], (float)v[iy], (float)v[iz],
                sx, sy, sz,
                qw, qx, qy, qz,
                r, g, b, a);
        }

        private static void EmitSh(SplatData data, int i, double[] v, int[] restIdx)
        {
            // restIdx is flattened coefficient-major, so entry c is coefficient c / 3 of channel c
            // % 3. For example, entry 7 is coefficient 2, channel 1.
            for (int c = 0; c < restIdx.Length; c++)
                data.SetSh(i, c / 3, c % 3, (float)v[restIdx[c]]);
        }

        /// <summary>
        /// Only 8-bit and 16-bit unsigned types are scaled into 0..1. Every other type, including
        /// float and 32-bit integers, is returned unchanged.
        /// </summary>
        private static float Norm(double v, string type)
        {
            switch (type)
            {
                case "uchar": case "uint8": return (float)(v / 255d);
                case "ushort": case "uint16": return (float)(v / 65535d);
                default: return (float)v;
            }
        }

        /// <summary>
        /// Returns the index of the first property with that name, or -1.
        /// </summary>
        private static int Idx(Element e, string name) => e.Props.FindIndex(p => p.Name == name);

        // ---------------- binary readers ----------------

        private static double ReadScalar(ReadOnlySpan<byte> s, string type, bool le)
        {
            // Every PLY scalar type is widened to double. The endianness flag matters only for
            // multi-byte types, and int8 is read as signed through sbyte.
            switch (type)
            {
                case "float": case "float32": return le ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadSingleBigEndian(s);
                case "float64": case "double": return le ? BinaryPrimitives.ReadDoubleLittleEndian(s) : BinaryPrimitives.ReadDoubleBigEndian(s);
                case "uchar": case "uint8": return s[0];
                case "char": case "int8": return (sbyte)s[0];
                case "ushort": case "uint16": return le ? BinaryPrimitives.ReadUInt16LittleEndian(s) : BinaryPrimitives.ReadUInt16BigEndian(s);
                case "short": case "int16": return le ? BinaryPrimitives.ReadInt16LittleEndian(s) : BinaryPrimitives.ReadInt16BigEndian(s);
                case "uint": case "uint32": return le ? BinaryPrimitives.ReadUInt32LittleEndian(s) : BinaryPrimitives.ReadUInt32BigEndian(s);
                case "int": case "int32": return le ? BinaryPrimitives.ReadInt32LittleEndian(s) : BinaryPrimitives.ReadInt32BigEndian(s);
                default: throw new InvalidDataException("Unknown PLY type '" + type + "'.");
            }
        }

        private static int TypeSize(string type)
        {
            // These sizes feed the stride and offsets during header parsing, so an unknown type
            // fails there, before any data is read.
            switch (type)
            {
                case "char": case "int8": case "uchar": case "uint8": return 1;
                case "short": case "int16": case "ushort": case "uint16": return 2;
                case "int": case "int32": case "uint": case "uint32": case "float": case "float32": return 4;
                case "double": case "float64": return 8;
                default: throw new InvalidDataException("Unknown PLY type '" + type + "'.");
            }
        }

        // ---------------- header ----------------

        private static Header ReadHeader(Stream s)
        {
            var h = new Header();
            string first = ReadLine(s);
            // The first line must be exactly ply once a trailing carriage return is trimmed.
            if (first != "ply") throw new InvalidDataException("Not a PLY file.");

            Element cur = null;
            while (true)
            {
                string line = ReadLine(s);
                if (line == null) throw new InvalidDataException("Unexpected end of PLY header.");
                // Tokens are split on spaces and tabs. Blank lines and keywords outside the
                // switch, such as comment lines, are ignored.
                var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0) continue;
                switch (tok[0])
                {
                    case "format":
                        h.Format = tok[1] switch
                        {
                            "ascii" => Format.Ascii,
                            "binary_little_endian" => Format.BinaryLE,
                            "binary_big_endian" => Format.BinaryBE,
                            _ => throw new InvalidDataException("Unknown PLY format '" + tok[1] + "'.")
                        };
                        break;
                    case "element":
                        // Properties attach to the most recent element, so each element line
                        // replaces cur.
                        cur = new Element { Name = tok[1], Count = long.Parse(tok[2], CultureInfo.InvariantCulture) };
                        h.Elements.Add(cur);
                        break;
                    case "property":
                        if (cur == null) throw new InvalidDataException("PLY property outside element.");
                        if (tok[1] == "list")
                        {
                            // A list line has the form property list countType itemType name, so
                            // the name is token 4 and the item type is token 3. No size or offset
                            // is recorded.
                            cur.Props.Add(new Property { Name = tok[4], Type = tok[3], IsList = true });
                            cur.HasList = true;
                        }
                        else
                        {
                            int size = TypeSize(tok[1]);
                            // Offset is the stride so far: float x, float y and uchar red give
                            // offsets 0, 4 and 8, and a stride of 9.
                            cur.Props.Add(new Property { Name = tok[2], Type = tok[1], Size = size, Offset = cur.Stride });
                            cur.Stride += size;
                        }
                        break;
                    case "end_header":
                        // ReadLine consumes the stream one byte at a time, so Position here is
                        // exactly the first byte after the header.
                        h.DataOffset = s.Position;
                        return h;
                }
            }
        }

        private static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            while (true)
            {
                // Each byte becomes one char, so the header is read as single-byte text. Trimming
                // CR accepts CRLF line endings.
                int c = s.ReadByte();
                // At end of stream a partial line is still returned. Null comes back only when
                // nothing was read, and ReadHeader reports that as a truncated header.
                if (c < 0) return sb.Length > 0 ? sb.ToString() : null;
                if (c == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)c);
                if (sb.Length > 4096) throw new InvalidDataException("PLY header line too long.");
            }
        }

        private static void ReadExactly(Stream s, byte[] buf, int count)
        {
            int off = 0;
            while (off < count)
            {
                // Stream.Read may return fewer bytes than requested, so the loop repeats until
                // count bytes are in. A zero return means the data ended early.
                int r = s.Read(buf, off, count - off);
                if (r <= 0) throw new EndOfStreamException("Unexpected end of PLY data.");
                off += r;
            }
        }

        // tokenized ASCII reader that handles values spanning lines
        private sealed class AsciiTokens
        {
            private readonly StreamReader _r;
            private string[] _tok = Array.Empty<string>();
            private int _pos;
            /// <summary>
            /// The reader uses ASCII, no byte-order detection and a 64 KiB buffer, and leaves the
            /// stream open. Because it reads ahead, the stream position no longer marks the next
            /// token.
            /// </summary>
            public AsciiTokens(Stream s) => _r = new StreamReader(s, Encoding.ASCII, false, 1 << 16, true);
            /// <summary>
            /// Skipping a line also discards any unread tokens left from the previous line.
            /// </summary>
            public void SkipLine() { _r.ReadLine(); _tok = Array.Empty<string>(); _pos = 0; }
            public double NextDouble()
            {
                // Lines are read until one yields a token, so blank lines are passed over.
                while (_pos >= _tok.Length)
                {
                    string line = _r.ReadLine() ?? throw new EndOfStreamException("Unexpected end of PLY data.");
                    _tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    _pos = 0;
                }
                // The invariant culture makes '.' the decimal separator regardless of the system
                // locale.
                return double.Parse(_tok[_pos++], CultureInfo.InvariantCulture);
            }
        }
    }
}
