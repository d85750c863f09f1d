using Rhino.Display;

namespace GaussianSplat.Render;

/// <summary>
/// OpenGL state captured around a splat draw: program, vertex array and buffer bindings,
/// texture bindings, blending, depth and culling.
/// </summary>
internal ref struct GlStateScope
{
    /// <summary>
    /// High texture units are used for splat data, presumably to keep them apart from the low units
    /// the host display uses.
    /// </summary>
    public const uint TextureUnit = 15u; // packed-attribute buffer slots
    public const uint ShTextureUnit = 14u; // view-dependent SH color
    public const uint MaskTextureUnit = 13u; // crop/floater mask

    private int _program, _vao, _arrayBuffer, _texBufferBinding, _activeTexture, _texBinding, _shTexBinding, _maskTexBinding;
    private int _srcRgb, _dstRgb, _srcA, _dstA, _eqRgb, _eqA;
    /// <summary>
    /// Enable flags are stored as bytes, the form OpenGL boolean queries return.
    /// </summary>
    private byte _blend, _depthTest, _cull;
    private int _depthMask;
}
