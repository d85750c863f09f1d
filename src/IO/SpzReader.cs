/*
 * Decodes .spz splat files into a SplatData. Read recognises a gzip stream by its first two bytes
 * and decompresses it. Gzip output, and any other file with a version below 4, goes to ReadLegacy,
 * which slices one flat buffer into consecutive sections. ReadV4 instead decompresses up to six
 * zstd streams listed in a table of contents. Both pass per-attribute byte ranges to Decode, which
 * fills SH coefficients first, then each splat's position, alpha, colour, scale and rotation, and
 * computes bounds last.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using GaussianSplat.Data;
using ZstdSharp;

namespace GaussianSplat.IO
{
    /// <summary>
    /// .spz reader. v1-3 are gzip-wrapped; v4 is bare, with zstd-compressed streams listed in a TOC.
    /// Per-splat data:
    ///   positions (float16 in v1, 24-bit signed fixed point otherwise)
    ///   alpha (uint8)
    ///   RGB (uint8)
    ///   scales (uint8, v/16 - 10 → ln s)
    ///   rotation (v1-2: xyz as uint8 with w recovered; v3+: smallest-three packed in 4 bytes)
    ///   SH (uint8, (v-128)/128)
    /// </summary>
    public static class SpzReader
    {
        private const uint Magic = 0x5053474E; // "NGSP" LE
        /// <summary>
        /// Colour bytes map back to DC values as (byte / 255 - 0.5) / ColorScale, so a byte of 255
        /// gives about 3.33.
        /// </summary>
        private const float ColorScale = 0.15f;

        public static SplatData Read(string path)
        {
            byte[] all = File.ReadAllBytes(path);
            // The readers index header fields up to byte 15, so anything shorter is rejected.
            if (all.Length < 16) throw new InvalidDataException("SPZ file too small.");

            // Pre-v4 files are gzip-compressed.
            if (all[0] == 0x1F && all[1] == 0x8B)
            {
                using var gz = new GZipStream(new MemoryStream(all), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                return ReadLegacy(ms.ToArray());
            }

            // These fields are read only for files that are not gzipped. ReadLegacy reads them
            // again from whatever bytes it is given.
            uint magic = BitConverter.ToUInt32(all, 0);
            uint version = BitConverter.ToUInt32(all, 4);
            if (magic != Magic) throw new InvalidDataException("Not an SPZ file (bad magic).");

            if (version < 4)
                return ReadLegacy(all);

            return ReadV4(all);
        }

        private static SplatData ReadLegacy(byte[] raw)
        {
            if (raw.Length < 16) throw new InvalidDataException("SPZ file too small.");
            uint magic = BitConverter.ToUInt32(raw, 0);
            uint version = BitConverter.ToUInt32(raw, 4);
            // The splat count is at byte 8. The checked conversion throws when the count exceeds
            // int range, and the checked offsets below throw on overflow.
            int n = checked((int)BitConverter.ToUInt32(raw, 8));
            int fracBits = raw[13];
            if (magic != Magic) throw new InvalidDataException("Not an SPZ file (bad magic).");
            if (version < 1 || version > 3) throw new InvalidDataException($"Unsupported SPZ version {version}.");

            // Version 1 stores three 2-byte halves per position, and later versions three 3-byte
            // fixed-point values. Rotation takes 3 bytes before version 3 and 4 bytes from version
            // 3 on.
            int posBytesPerSplat = version == 1 ? 6 : 9;
            int rotBytesPerSplat = version >= 3 ? 4 : 3;

            int posOff = 16;
            // Sections follow one another with no padding, so each offset is the previous one plus
            // n times its per-splat size. With n = 10 under version 2: alpha at 106, colour at
            // 116, scales at 146, rotation at 176, SH at 206.
            int alphaOff = checked(posOff + n * posBytesPerSplat);
            int colorOff = checked(alphaOff + n);
            int scaleOff = checked(colorOff + n * 3);
            int rotOff = checked(scaleOff + n * 3);
            int shOff = checked(rotOff + n * rotBytesPerSplat);

            int reqDeg = raw[12]; // shDegree byte
            int coeffs = SplatData.CoeffsForDegree(reqDeg);
            int shBytes = checked(n * coeffs * 3);

            // Every section before SH must fit. A short SH section instead drops to degree 0 with
            // an empty slice at shOff, which is a valid slice because shOff lies within the data.
            if (shOff > raw.Length) throw new InvalidDataException("SPZ data truncated.");
            // If SH bytes are missing, degrade gracefully to DC colors only
            if (shOff + shBytes > raw.Length) { reqDeg = 0; shBytes = 0; }

            Memory<byte> all = raw.AsMemory();
            return Decode(n, version, fracBits,
                all.Slice(posOff, n * posBytesPerSplat), all.Slice(alphaOff, n),
                all.Slice(colorOff, n * 3), all.Slice(scaleOff, n * 3), all.Slice(rotOff, n * rotBytesPerSplat),
                reqDeg, all.Slice(shOff, shBytes));
        }

        private static SplatData ReadV4(byte[] file)
        {
            // The stream count is at byte 15 and the TOC offset at byte 16.
            if (file.Length < 32) throw new InvalidDataException("SPZ v4 header truncated.");
            uint version = BitConverter.ToUInt32(file, 4);
            int n = checked((int)BitConverter.ToUInt32(file, 8));
            int fracBits = file[13];
            int numStreams = file[15];
            long tocOff = BitConverter.ToUInt32(file, 16); // TOC offset; stream payloads follow the TOC
            if (numStreams < 5) throw new InvalidDataException($"SPZ v{version}: expected at least 5 streams, found {numStreams}.");
            // Each TOC entry is 16 bytes: the compressed size, then the uncompressed size, each as
            // a 64-bit value.
            if (tocOff + numStreams * 16 > file.Length) throw new InvalidDataException("SPZ TOC truncated.");

            // Payloads start right after the TOC and follow one another in TOC order, so off
            // advances by each compressed size.
            long off = tocOff + numStreams * 16;
            byte[][] streams = new byte[6][];
            using var dec = new Decompressor();
            for (int i = 0; i < numStreams; i++)
            {
                long comp = (long)BitConverter.ToUInt64(file, (int)(tocOff + i * 16));
                long uncomp = (long)BitConverter.ToUInt64(file, (int)(tocOff + i * 16 + 8));
                if (off + comp > file.Length) throw new InvalidDataException("SPZ stream truncated.");
                // Only the first six streams are kept. Later streams are stepped over but not
                // decompressed.
                if (i < 6)
                {
                    var dst = new byte[checked((int)uncomp)];
                    // An empty stream stays a zero-length array and the decompressor is not
                    // called.
                    if (uncomp > 0)
                    {
                        int written = dec.Unwrap(new ReadOnlySpan<byte>(file, (int)off, checked((int)comp)), dst);
                        // A size mismatch throws rather than passing on a partly filled buffer.
                        if (written != uncomp) throw new InvalidDataException($"SPZ stream {i} decompressed to {written} bytes, expected {uncomp}.");
                    }
                    streams[i] = dst;
                }
                off += comp;
            }

            // The streams are, in order: positions at 9 bytes per splat, alpha, colour, scales,
            // and rotation at 4 bytes per splat, matching the version 3 and later layout in
            // Decode.
            if (streams[0].Length < n * 9 || streams[1].Length < n || streams[2].Length < n * 3
                || streams[3].Length < n * 3 || streams[4].Length < n * 4)
                throw new InvalidDataException("SPZ v4 streams smaller than expected.");

            int reqDeg = file[12];
            // With exactly five streams there is no SH stream. An SH stream shorter than the
            // header degree requires drops the degree to 0.
            var sh = streams[5] ?? Array.Empty<byte>();
            if (sh.Length < (long)n * SplatData.CoeffsForDegree(reqDeg) * 3) reqDeg = 0;

            return Decode(n, version, fracBits,
                streams[0], streams[1], streams[2], streams[3], streams[4], reqDeg, sh);
        }

        private static SplatData Decode(int n, uint version, int fracBits,
            ReadOnlyMemory<byte> posMem, ReadOnlyMemory<byte> alphaMem, ReadOnlyMemory<byte> colorMem,
            ReadOnlyMemory<byte> scaleMem, ReadOnlyMemory<byte> rotMem, int shDegree, ReadOnlyMemory<byte> shMem)
        {
            var pos = posMem.Span;
            var alpha = alphaMem.Span;
            var col = colorMem.Span;
            var scl = scaleMem.Span;
            var rot = rotMem.Span;
            // v4 files also take the fixed-point and smallest-three paths, because their version
            // is above 3.
            bool half = version == 1; // v1 = float16 positions, no fixed point
            bool smallThree = version >= 3;

            var data = new SplatData(n);
            // With fracBits 12, posScale is 1/4096, so a stored 8192 becomes 2.0.
            float posScale = 1f / (1 << fracBits);

            int shComps = SplatData.CoeffsForDegree(shDegree);
            data.AllocateSh(shDegree);
            // SH bytes run per splat, then per coefficient, then per channel, with shComps as the
            // per-splat stride. A byte of 128 becomes 0, 0 becomes -1, and 255 becomes 0.9921875.
            if (data.ShCoeffs > 0)
            {
                var s = shMem.Span;
                for (int i = 0; i < n; i++)
                    for (int c = 0; c < data.ShCoeffs; c++)
                        for (int ch = 0; ch < 3; ch++)
                            data.SetSh(i, c, ch, (s[(i * shComps + c) * 3 + ch] - 128) / 128f);
            }

            for (int i = 0; i < n; i++)
            {
                float px, py, pz;
                if (half)
                {
                    int b = i * 6;
                    px = (float)BitConverter.ToHalf(pos.Slice(b + 0, 2));
                    py = (float)BitConverter.ToHalf(pos.Slice(b + 2, 2));
                    pz = (float)BitConverter.ToHalf(pos.Slice(b + 4, 2));
                }
                else
                {
                    int b = i * 9;
                    px = Fixed24(pos, b + 0) * posScale;
                    py = Fixed24(pos, b + 3) * posScale;
                    pz = Fixed24(pos, b + 6) * posScale;
                }

                // Alpha is a plain linear byte here, not a logit as in PLY.
                float a = alpha[i] / 255f;

                int cb = i * 3;
                // Colour is rebuilt with the same 0.5 + ShC0 * dc form as the PLY DC path. A byte
                // of 128 gives dc of about 0.013, so the result is close to 0.5.
                float r = 0.5f + SplatData.ShC0 * ((col[cb + 0] / 255f - 0.5f) / ColorScale);
                float g = 0.5f + SplatData.ShC0 * ((col[cb + 1] / 255f - 0.5f) / ColorScale);
                float bb = 0.5f + SplatData.ShC0 * ((col[cb + 2] / 255f - 0.5f) / ColorScale);

                // A scale byte of 160 gives exp(0) = 1, and a byte of 0 gives exp(-10).
                float sx = MathF.Exp(scl[cb + 0] / 16f - 10f);
                float sy = MathF.Exp(scl[cb + 1] / 16f - 10f);
                float sz = MathF.Exp(scl[cb + 2] / 16f - 10f);

                float qx, qy, qz, qw;
                if (!smallThree)
                {
                    int qb = i * 3;
                    // Bytes map linearly onto -1..1, with 0 giving -1 and 255 giving 1. w is taken
                    // as the non-negative root of 1 minus the squared x, y and z, clamped at 0
                    // when that sum exceeds 1.
                    qx = rot[qb + 0] / 127.5f - 1f;
                    qy = rot[qb + 1] / 127.5f - 1f;
                    qz = rot[qb + 2] / 127.5f - 1f;
                    qw = MathF.Sqrt(MathF.Max(0f, 1f - (qx * qx + qy * qy + qz * qz)));
                }
                else
                {
                    UnpackSmallestThree(rot, i * 4, out qx, out qy, out qz, out qw);
                }

                data.Set(i, px, py, pz, sx, sy, sz, qw, qx, qy, qz, r, g, bb, a);
            }

            data.ComputeBounds();
            return data;
        }

        // 24-bit signed fixed-point → int (sign-extended)
        private static int Fixed24(ReadOnlySpan<byte> s, int p)
        {
            // The three bytes are little-endian and bit 23 is the sign, so FF FF FF gives -1 and
            // 00 00 80 gives -8388608.
            int v = s[p] | (s[p + 1] << 8) | (s[p + 2] << 16);
            if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
            return v;
        }

        // 2-bit index of the largest component + three 10-bit values (9-bit magnitude, sign bit).
        private static void UnpackSmallestThree(ReadOnlySpan<byte> raw, int q, out float x, out float y, out float z, out float w)
        {
            // The 32 bits are read little-endian, and the top two bits give the index of the
            // omitted component.
            uint comp = (uint)(raw[q] | (raw[q + 1] << 8) | (raw[q + 2] << 16) | (raw[q + 3] << 24));
            int iLargest = (int)(comp >> 30);
            Span<float> c = stackalloc float[4];
            float sum = 0f;
            // Components fill from index 3 downward, skipping the omitted one, so the lowest 10
            // bits belong to the highest-index remaining component.
            for (int i = 3; i >= 0; --i)
            {
                if (i == iLargest) continue;
                uint mag = comp & 0x1FF;
                uint neg = (comp >> 9) & 0x1;
                comp >>= 10;
                // A magnitude of 511 gives 0.70710677, and a magnitude of 0 gives 0.
                float v = 0.70710677f * mag / 511f;
                if (neg == 1) v = -v;
                c[i] = v;
                sum += v * v;
            }
            // The omitted component is rebuilt as the non-negative root of 1 minus the other
            // components' squares, clamped at 0.
            c[iLargest] = MathF.Sqrt(MathF.Max(0f, 1f - sum));
            // Indices 0 through 3 hold x, y, z and w.
            x = c[0]; y = c[1]; z = c[2]; w = c[3];
        }
    }
}
