using System.Text;
using GaussianSplat.Data;
using Rhino.Geometry;

namespace GaussianSplat.Render;

/// <summary>
/// Program setup, per-asset uploads and the instanced draw of the splat renderer.
/// </summary>
internal sealed partial class SplatRenderer
{
    /// <summary>
    /// Compiles and links the splat program and looks up everything Draw sets; a failure is logged
    /// and marks the renderer failed.
    /// </summary>
    private unsafe void Init()
    {
        uint vs = Compile(GL.VERTEX_SHADER, Shaders.Vertex, "vertex");
        uint fs = vs == 0 ? 0 : Compile(GL.FRAGMENT_SHADER, Shaders.Fragment, "fragment");
        if (fs == 0) return;
        _program = GL.glCreateProgram();
        GL.glAttachShader(_program, vs);
        GL.glAttachShader(_program, fs);
        GL.glLinkProgram(_program);
        GL.glDeleteShader(vs);
        GL.glDeleteShader(fs);
        int linked;
        GL.glGetProgramiv(_program, GL.LINK_STATUS, &linked);
        if (linked == 0)
        {
            Fail("Splat shader failed to link: " + InfoLog(_program, true));
            return;
        }

        _uData = Uniform("uData");
        _uModelView = Uniform("uModelView");
        _uProj = Uniform("uProj");
        _uViewport = Uniform("uViewport");
        _uFocal = Uniform("uFocal");
        _uOrtho = Uniform("uOrtho");
        _uSplatScale = Uniform("uSplatScale");
        _uGamma = Uniform("uGamma");
        _uSH = Uniform("uSH");
        _uShDegree = Uniform("uShDegree");
        _uShTexels = Uniform("uShTexels");
        _uCamPos = Uniform("uCamPos");
        _uCamDir = Uniform("uCamDir");
        _uLocalToBox = Uniform("uLocalToBox");
        _uMask = Uniform("uMask");
        _uUseMask = Uniform("uUseMask");

        uint vao;
        GL.glGenVertexArrays(1, &vao);
        _vao = vao;
        _maxTexels = GL.GetInt(GL.MAX_TEXTURE_BUFFER_SIZE);
    }

    /// <summary>
    /// Draws one item back to front in the sorter's order. False when it cannot be drawn as splats
    /// (more texels than a texture buffer holds, or no ordering yet), so the caller shows points.
    /// </summary>
    public unsafe bool Draw(SplatConduit.Item item, DepthSorter sorter, Guid viewportId, Transform modelview,
        Transform proj, int width, int height, float splatScale, float gamma, int maxShDegree)
    {
        var data = item.Asset.Data;
        if ((long)data.Count * 3 > _maxTexels) return false;
        var gpu = Upload(item.Asset);
        var order = Order(item.Proxy.RuntimeSerialNumber, viewportId, sorter);
        if (order.Version < 0) return false;

        GL.glUseProgram(_program);
        GL.glBindVertexArray(_vao);
        // One splat index per instance.
        GL.glBindBuffer(GL.ARRAY_BUFFER, order.Vbo);
        GL.glVertexAttribIPointer(0, 1, GL.UNSIGNED_INT, sizeof(uint), null);
        GL.glEnableVertexAttribArray(0);
        GL.glVertexAttribDivisor(0, 1);

        GlStateScope.Bind(GlStateScope.TextureUnit, gpu.Texture);
        GL.glUniform1i(_uData, (int)GlStateScope.TextureUnit);
        int shDegree = gpu.ShTexels > 0 ? Math.Min(maxShDegree, data.ShDegree) : 0;
        if (shDegree > 0) GlStateScope.Bind(GlStateScope.ShTextureUnit, gpu.ShTexture);
        GL.glUniform1i(_uSH, (int)GlStateScope.ShTextureUnit);
        GL.glUniform1i(_uShDegree, shDegree);
        GL.glUniform1i(_uShTexels, gpu.ShTexels);
        if (item.Mask is not null) GlStateScope.Bind(GlStateScope.MaskTextureUnit, Mask(item.Asset.Id, item.Strength, item.Mask));
        GL.glUniform1i(_uMask, (int)GlStateScope.MaskTextureUnit);
        GL.glUniform1i(_uUseMask, item.Mask is null ? 0 : 1);

        float* m = stackalloc float[16];
        ToColumnMajor(modelview, m);
        GL.glUniformMatrix4fv(_uModelView, 1, 0, m);
        ToColumnMajor(proj, m);
        GL.glUniformMatrix4fv(_uProj, 1, 0, m);
        ToColumnMajor(item.LocalToBox, m);
        GL.glUniformMatrix4fv(_uLocalToBox, 1, 0, m);
        GL.glUniform2f(_uViewport, width, height);
        // Pixels per unit of x/-z and y/-z, or of x and y for a parallel projection (no w divide).
        GL.glUniform2f(_uFocal, (float)(proj.M00 * width / 2), (float)(proj.M11 * height / 2));
        GL.glUniform1f(_uOrtho, proj.M32 == 0 ? 1f : 0f);
        GL.glUniform1f(_uSplatScale, splatScale);
        GL.glUniform1f(_uGamma, gamma);
        // Eye position and view direction in the splat's local space, for view-dependent colour.
        if (modelview.TryGetInverse(out var cameraToLocal))
        {
            var eye = cameraToLocal * Point3d.Origin;
            var dir = cameraToLocal * new Vector3d(0, 0, -1);
            dir.Unitize();
            GL.glUniform3f(_uCamPos, (float)eye.X, (float)eye.Y, (float)eye.Z);
            GL.glUniform3f(_uCamDir, (float)dir.X, (float)dir.Y, (float)dir.Z);
        }

        // Premultiplied colour; depth tested against the scene but not written, so splats blend.
        GL.glEnable(GL.BLEND);
        GL.glBlendFuncSeparate(GL.ONE, GL.ONE_MINUS_SRC_ALPHA, GL.ONE, GL.ONE_MINUS_SRC_ALPHA);
        GL.glBlendEquationSeparate(GL.FUNC_ADD, GL.FUNC_ADD);
        GL.glEnable(GL.DEPTH_TEST);
        GL.glDepthMask(0);
        GL.glDisable(GL.CULL_FACE);
        GL.glDrawArraysInstanced(GL.TRIANGLE_STRIP, 0, 4, data.Count);
        return true;
    }

    public unsafe void ReleaseOrder(uint serial, Guid viewportId)
    {
        if (!_orders.Remove((serial, viewportId), out var order)) return;
        uint vbo = order.Vbo;
        GL.glDeleteBuffers(1, &vbo);
        order.Alive = false;
    }

    /// <summary>Frees the uploads and masks of the assets whose ids are not in use.</summary>
    public void CollectUnused(HashSet<int> usedAssetIds)
    {
        foreach (var id in _assets.Keys.ToList())
        {
            if (usedAssetIds.Contains(id)) continue;
            var gpu = _assets[id];
            Delete(gpu.Buffer, gpu.Texture);
            if (gpu.ShTexels > 0) Delete(gpu.ShBuffer, gpu.ShTexture);
            gpu.Alive = false;
            _assets.Remove(id);
        }
        foreach (var key in _masks.Keys.ToList())
        {
            if (usedAssetIds.Contains(key.AssetId)) continue;
            Delete(_masks[key].Buf, _masks[key].Tex);
            _masks.Remove(key);
        }
    }

    /// <summary>
    /// Uploaded once per asset: three RGBA32UI texels a splat (centre bits and packed colour, then
    /// xx, xy, xz, yy, then yz, zz), and the signed SH bytes of each splat padded to whole texels.
    /// </summary>
    private GpuAsset Upload(SplatAsset asset)
    {
        if (_assets.TryGetValue(asset.Id, out var gpu)) return gpu;
        var data = asset.Data;
        gpu = new GpuAsset { Count = data.Count, Alive = true };
        var texels = new uint[data.Count * 12];
        for (int i = 0; i < data.Count; i++)
        {
            int t = i * 12;
            for (int k = 0; k < 3; k++) texels[t + k] = BitConverter.SingleToUInt32Bits(data.Positions[i * 3 + k]);
            texels[t + 3] = data.Colors[i];
            for (int k = 0; k < 6; k++) texels[t + 4 + k] = BitConverter.SingleToUInt32Bits(data.Covariances[i * 6 + k]);
        }
        (gpu.Buffer, gpu.Texture) = TextureBuffer(texels, GL.RGBA32UI);

        int shBytes = data.ShCoeffs * 3;
        gpu.ShTexels = (shBytes + 15) / 16;
        if (data.Sh is not null && gpu.ShTexels > 0 && (long)data.Count * gpu.ShTexels <= _maxTexels)
        {
            var sh = new byte[data.Count * gpu.ShTexels * 16];
            for (int i = 0; i < data.Count; i++)
                Buffer.BlockCopy(data.Sh, i * shBytes, sh, i * gpu.ShTexels * 16, shBytes);
            (gpu.ShBuffer, gpu.ShTexture) = TextureBuffer(sh, GL.RGBA32UI);
        }
        else gpu.ShTexels = 0;
        _assets[asset.Id] = gpu;
        return gpu;
    }

    /// <summary>The floater mask as one R8UI texel a splat, uploaded again when the result changes.</summary>
    private uint Mask(int assetId, CropStrength strength, AutoCropResult mask)
    {
        if (_masks.TryGetValue((assetId, strength), out var uploaded))
        {
            if (ReferenceEquals(uploaded.Src, mask)) return uploaded.Tex;
            Delete(uploaded.Buf, uploaded.Tex);
        }
        var (buffer, texture) = TextureBuffer(mask.Hidden, GL.R8UI);
        _masks[(assetId, strength)] = (buffer, texture, mask);
        return texture;
    }

    /// <summary>The per-instance index buffer, filled again whenever the sorter has a newer order.</summary>
    private unsafe GpuOrder Order(uint serial, Guid viewportId, DepthSorter sorter)
    {
        if (!_orders.TryGetValue((serial, viewportId), out var order))
        {
            order = new GpuOrder { Alive = true };
            uint vbo;
            GL.glGenBuffers(1, &vbo);
            order.Vbo = vbo;
            _orders[(serial, viewportId)] = order;
        }
        sorter.TryGetNewer(order.Version, indices =>
        {
            GL.glBindBuffer(GL.ARRAY_BUFFER, order.Vbo);
            fixed (uint* p = indices)
            {
                if (indices.Length > order.Capacity)
                {
                    GL.glBufferData(GL.ARRAY_BUFFER, (IntPtr)(indices.Length * sizeof(uint)), p, GL.STREAM_DRAW);
                    order.Capacity = indices.Length;
                }
                else GL.glBufferSubData(GL.ARRAY_BUFFER, IntPtr.Zero, (IntPtr)(indices.Length * sizeof(uint)), p);
            }
            order.Version = sorter.Version;
        });
        return order;
    }

    /// <summary>A buffer texture over a new buffer, made on the renderer's own texture unit.</summary>
    private static unsafe (uint Buffer, uint Texture) TextureBuffer<T>(T[] contents, uint format) where T : unmanaged
    {
        uint buffer, texture;
        GL.glGenBuffers(1, &buffer);
        GL.glBindBuffer(GL.TEXTURE_BUFFER, buffer);
        fixed (T* p = contents)
            GL.glBufferData(GL.TEXTURE_BUFFER, (IntPtr)(contents.Length * sizeof(T)), p, GL.STATIC_DRAW);
        GL.glGenTextures(1, &texture);
        GlStateScope.Bind(GlStateScope.TextureUnit, texture);
        GL.glTexBuffer(GL.TEXTURE_BUFFER, format, buffer);
        return (buffer, texture);
    }

    private static unsafe void Delete(uint buffer, uint texture)
    {
        GL.glDeleteBuffers(1, &buffer);
        GL.glDeleteTextures(1, &texture);
    }

    private unsafe uint Compile(uint type, string source, string stage)
    {
        uint shader = GL.glCreateShader(type);
        var bytes = Encoding.UTF8.GetBytes(source);
        fixed (byte* p = bytes)
        {
            byte* text = p;
            int length = bytes.Length;
            GL.glShaderSource(shader, 1, &text, &length);
        }
        GL.glCompileShader(shader);
        int compiled;
        GL.glGetShaderiv(shader, GL.COMPILE_STATUS, &compiled);
        if (compiled != 0) return shader;
        Fail($"Splat {stage} shader failed to compile: " + InfoLog(shader, false));
        GL.glDeleteShader(shader);
        return 0;
    }

    private static unsafe string InfoLog(uint name, bool program)
    {
        int length = 0;
        if (program) GL.glGetProgramiv(name, GL.INFO_LOG_LENGTH, &length);
        else GL.glGetShaderiv(name, GL.INFO_LOG_LENGTH, &length);
        var log = new byte[Math.Max(length, 1)];
        fixed (byte* p = log)
        {
            if (program) GL.glGetProgramInfoLog(name, log.Length, &length, p);
            else GL.glGetShaderInfoLog(name, log.Length, &length, p);
        }
        return Encoding.UTF8.GetString(log, 0, Math.Max(length, 0)).Trim();
    }

    private unsafe int Uniform(string name)
    {
        var bytes = Encoding.ASCII.GetBytes(name + "\0");
        fixed (byte* p = bytes) return GL.glGetUniformLocation(_program, p);
    }
}
