/*
 * Snapshots the OpenGL state a splat draw changes and puts it back on Dispose; as a ref struct it
 * can only live on the stack. Begin reads each value, including the buffer-texture bindings of
 * units 13 to 15, which it probes by switching to each unit. Dispose rebinds those units before it
 * restores the active unit, so the unit left active is the saved one.
 */
using Rhino.Display;

namespace GaussianSplat.Render;

/// <summary>
/// OpenGL state captured around a splat draw: program, vertex array and buffer bindings,
/// texture bindings, blending, depth and culling.
/// </summary>
internal ref struct GlStateScope
{
    public const uint TextureUnit = 15u; // packed-attribute buffer slots
    public const uint ShTextureUnit = 14u; // view-dependent SH color
    public const uint MaskTextureUnit = 13u; // crop/floater mask

    /// <summary>
    /// Raw GL integers, cast back to uint enums and object names on restore.
    /// </summary>
    private int _program, _vao, _arrayBuffer, _texBufferBinding, _activeTexture, _texBinding, _shTexBinding, _maskTexBinding;
    private int _srcRgb, _dstRgb, _srcA, _dstA, _eqRgb, _eqA;
    private byte _blend, _depthTest, _cull;
    private int _depthMask;

    /// <summary>Captures the state; the active texture unit is left as it was found.</summary>
    public static GlStateScope Begin()
    {
        var s = new GlStateScope
        {
            _program = GL.GetInt(GL.CURRENT_PROGRAM),
            _vao = GL.GetInt(GL.VERTEX_ARRAY_BINDING),
            _arrayBuffer = GL.GetInt(GL.ARRAY_BUFFER_BINDING),
            _texBufferBinding = GL.GetInt(GL.TEXTURE_BUFFER_BINDING),
            _activeTexture = GL.GetInt(GL.ACTIVE_TEXTURE),
            _srcRgb = GL.GetInt(GL.BLEND_SRC_RGB),
            _dstRgb = GL.GetInt(GL.BLEND_DST_RGB),
            _srcA = GL.GetInt(GL.BLEND_SRC_ALPHA),
            _dstA = GL.GetInt(GL.BLEND_DST_ALPHA),
            _eqRgb = GL.GetInt(GL.BLEND_EQUATION_RGB),
            _eqA = GL.GetInt(GL.BLEND_EQUATION_ALPHA),
            _blend = GL.glIsEnabled(GL.BLEND),
            _depthTest = GL.glIsEnabled(GL.DEPTH_TEST),
            _cull = GL.glIsEnabled(GL.CULL_FACE),
            _depthMask = GL.GetInt(GL.DEPTH_WRITEMASK),
            _texBinding = BindingOf(TextureUnit),
            _shTexBinding = BindingOf(ShTextureUnit),
            _maskTexBinding = BindingOf(MaskTextureUnit),
        };
        // BindingOf switched the active unit while probing units 13 to 15; this puts back the unit
        // that was active before the probing.
        unsafe { GL.glActiveTexture((uint)s._activeTexture); }
        return s;
    }

    public unsafe void Dispose()
    {
        GL.glUseProgram((uint)_program);
        GL.glBindVertexArray((uint)_vao);
        GL.glBindBuffer(GL.ARRAY_BUFFER, (uint)_arrayBuffer);
        GL.glBindBuffer(GL.TEXTURE_BUFFER, (uint)_texBufferBinding);
        // Bind changes the active unit, so the saved active unit must be restored after these
        // three calls, not before.
        Bind(TextureUnit, (uint)_texBinding);
        Bind(ShTextureUnit, (uint)_shTexBinding);
        Bind(MaskTextureUnit, (uint)_maskTexBinding);
        GL.glActiveTexture((uint)_activeTexture);
        GL.glBlendFuncSeparate((uint)_srcRgb, (uint)_dstRgb, (uint)_srcA, (uint)_dstA);
        GL.glBlendEquationSeparate((uint)_eqRgb, (uint)_eqA);
        SetEnabled(GL.BLEND, _blend);
        SetEnabled(GL.DEPTH_TEST, _depthTest);
        SetEnabled(GL.CULL_FACE, _cull);
        // The write mask was read as an int and is passed back as a GLboolean byte.
        GL.glDepthMask((byte)_depthMask);
    }

    private static unsafe int BindingOf(uint unit)
    {
        // Leaves the active unit changed, so callers must restore it.
        GL.glActiveTexture(GL.TEXTURE0 + unit);
        return GL.GetInt(GL.TEXTURE_BINDING_BUFFER);
    }

    /// <summary>Binds a buffer texture to one of the units above; the splat renderer binds through this too.</summary>
    internal static unsafe void Bind(uint unit, uint texture)
    {
        GL.glActiveTexture(GL.TEXTURE0 + unit);
        GL.glBindTexture(GL.TEXTURE_BUFFER, texture);
    }

    private static void SetEnabled(uint cap, byte on)
    {
        if (on != 0) GL.glEnable(cap); else GL.glDisable(cap);
    }
}
