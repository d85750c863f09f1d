/*
 * Exposes the OpenGL 3.3 calls, enum values and state queries the renderer needs, as static
 * members. Functions beyond 1.1 are static unmanaged function-pointer fields that stay null until
 * EnsureLoaded resolves them through wglGetProcAddress. The 1.1 calls are plain P/Invoke imports
 * and work without loading. EnsureLoaded keeps its outcome in shared static flags, so the first
 * call decides for the whole session; on failure, LoadError holds the reason. Callers must get
 * true from EnsureLoaded before using any pointer field.
 */
using System;
using System.Runtime.InteropServices;

namespace GaussianSplat.Render
{
  /// <summary>
  /// Minimal OpenGL 3.3 interface. Newer entry points are resolved via
  /// wglGetProcAddress into unmanaged function pointers; 1.1 entry points
  /// come straight from opengl32.dll.
  /// </summary>
  internal static class GL
  {
    // ── constants ────────────────────────────────────────────────────────

    public const uint VERTEX_SHADER = 0x8B31;
    public const uint FRAGMENT_SHADER = 0x8B30;
    public const uint COMPILE_STATUS = 0x8B81;
    public const uint LINK_STATUS = 0x8B82;
    public const uint INFO_LOG_LENGTH = 0x8B84;

    /// <summary>
    /// Buffer-object targets and usage hints, plus the texture-buffer target and the internal
    /// formats that glTexBuffer takes as its second argument.
    /// </summary>
    public const uint ARRAY_BUFFER = 0x8892;
    public const uint STATIC_DRAW = 0x88E4;
    public const uint STREAM_DRAW = 0x88E0;
    public const uint TEXTURE_BUFFER = 0x8C2A;
    public const uint RGBA32UI = 0x8D70;
    public const uint R8UI = 0x8232;
    public const uint TEXTURE0 = 0x84C0;

    /// <summary>
    /// ONE and ONE_MINUS_SRC_ALPHA are blend factors for glBlendFuncSeparate, and FUNC_ADD is an
    /// equation for glBlendEquationSeparate.
    /// </summary>
    public const uint UNSIGNED_INT = 0x1405;
    public const uint TRIANGLE_STRIP = 0x0005;
    public const uint BLEND = 0x0BE2;
    public const uint DEPTH_TEST = 0x0B71;
    public const uint CULL_FACE = 0x0B44;
    public const uint ONE = 1;
    public const uint ONE_MINUS_SRC_ALPHA = 0x0303;
    public const uint FUNC_ADD = 0x8006;
    public const uint DEPTH_WRITEMASK = 0x0B72;

    // Queryable state.
    public const uint CURRENT_PROGRAM        = 0x8B8D;
    /// <summary>
    /// Parameter names for glGetIntegerv and GetInt, for reading the current program, buffer,
    /// texture and blend bindings.
    /// </summary>
    public const uint VERTEX_ARRAY_BINDING   = 0x85B5;
    public const uint ARRAY_BUFFER_BINDING   = 0x8894;
    public const uint ACTIVE_TEXTURE         = 0x84E0;
    public const uint TEXTURE_BINDING_BUFFER = 0x8C2C;
    public const uint TEXTURE_BUFFER_BINDING = 0x8C2A;
    public const uint BLEND_SRC_RGB   = 0x80C9, BLEND_DST_RGB   = 0x80C8;
    public const uint BLEND_SRC_ALPHA = 0x80CB, BLEND_DST_ALPHA = 0x80CA;
    public const uint BLEND_EQUATION_RGB   = 0x8009;
    public const uint BLEND_EQUATION_ALPHA = 0x883D;
    public const uint VIEWPORT               = 0x0BA2;

    /// <summary>
    /// Limit and version queries; MAJOR_VERSION and MINOR_VERSION report the version of the current
    /// context.
    /// </summary>
    public const uint MAX_TEXTURE_BUFFER_SIZE = 0x8C2B;
    public const uint MAJOR_VERSION = 0x821B;
    public const uint MINOR_VERSION = 0x821C;

    // ── function pointers ────────────────────────────────────────────────

    public static unsafe delegate* unmanaged[Stdcall]<uint, uint> glCreateShader;
    /// <summary>
    /// Under the GL standard, the arguments are the shader, a count, an array of source string
    /// pointers and an optional array of lengths; a null lengths pointer means each string is
    /// nul-terminated.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, int, byte**, int*, void> glShaderSource;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glCompileShader;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, int*, void> glGetShaderiv;
    public static unsafe delegate* unmanaged[Stdcall]<uint, int, int*, byte*, void> glGetShaderInfoLog;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glDeleteShader;
    public static unsafe delegate* unmanaged[Stdcall]<uint> glCreateProgram;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, void> glAttachShader;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glLinkProgram;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, int*, void> glGetProgramiv;
    public static unsafe delegate* unmanaged[Stdcall]<uint, int, int*, byte*, void> glGetProgramInfoLog;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glDeleteProgram;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glUseProgram;
    public static unsafe delegate* unmanaged[Stdcall]<uint, byte*, int> glGetUniformLocation;
    public static unsafe delegate* unmanaged[Stdcall]<int, int, void> glUniform1i;
    public static unsafe delegate* unmanaged[Stdcall]<int, float, void> glUniform1f;
    public static unsafe delegate* unmanaged[Stdcall]<int, float, float, void> glUniform2f;
    public static unsafe delegate* unmanaged[Stdcall]<int, float, float, float, void> glUniform3f;
    /// <summary>
    /// The byte argument is the GLboolean transpose flag, and the float pointer points to count
    /// consecutive 4x4 matrices.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<int, int, byte, float*, void> glUniformMatrix4fv;
    public static unsafe delegate* unmanaged[Stdcall]<int, uint*, void> glGenBuffers;
    public static unsafe delegate* unmanaged[Stdcall]<int, uint*, void> glDeleteBuffers;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, void> glBindBuffer;
    /// <summary>
    /// The size is in bytes as a pointer-sized integer; a null data pointer allocates the store
    /// without filling it, and the last argument is a usage hint such as STATIC_DRAW or
    /// STREAM_DRAW.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, IntPtr, void*, uint, void> glBufferData;
    public static unsafe delegate* unmanaged[Stdcall]<uint, IntPtr, IntPtr, void*, void> glBufferSubData;
    public static unsafe delegate* unmanaged[Stdcall]<int, uint*, void> glGenVertexArrays;
    public static unsafe delegate* unmanaged[Stdcall]<int, uint*, void> glDeleteVertexArrays;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glBindVertexArray;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glEnableVertexAttribArray;
    /// <summary>
    /// The integer variant feeds attributes to the shader as integers with no conversion to float,
    /// which per-instance index data needs.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, int, uint, int, void*, void> glVertexAttribIPointer;
    /// <summary>
    /// With a divisor of 1 the attribute advances once per instance instead of once per vertex.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, void> glVertexAttribDivisor;
    /// <summary>
    /// The arguments are mode, first vertex, vertex count and instance count, so one small strip
    /// can be drawn once per instance.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, int, int, int, void> glDrawArraysInstanced;
    public static unsafe delegate* unmanaged[Stdcall]<uint, void> glActiveTexture;
    /// <summary>
    /// Attaches a buffer object as the data store of the buffer texture bound to the target, using
    /// the given internal format.
    /// </summary>
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, uint, void> glTexBuffer;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, uint, uint, void> glBlendFuncSeparate;
    public static unsafe delegate* unmanaged[Stdcall]<uint, uint, void> glBlendEquationSeparate;

    /// <summary>
    /// At most one of these becomes true; once either is set, EnsureLoaded returns at once and
    /// never resolves again.
    /// </summary>
    private static bool _loaded;
    private static bool _failed;

    // 1.1 functions come straight from opengl32.dll (no wglGetProcAddress).
    [DllImport("opengl32.dll")]
    public static extern unsafe void glGetIntegerv(uint pname, int* data);

    [DllImport("opengl32.dll")]
    public static extern void glEnable(uint cap);

    [DllImport("opengl32.dll")]
    public static extern void glDisable(uint cap);

    /// <summary>
    /// Returns a GLboolean, where any nonzero value means enabled.
    /// </summary>
    [DllImport("opengl32.dll")]
    public static extern byte glIsEnabled(uint cap);

    [DllImport("opengl32.dll")]
    public static extern void glDepthMask(byte flag);

    /// <summary>
    /// Returns one pending error code and clears it, so repeated calls are needed to drain several
    /// errors.
    /// </summary>
    [DllImport("opengl32.dll")]
    public static extern uint glGetError();

    [DllImport("opengl32.dll")]
    public static extern void glBindTexture(uint target, uint texture);

    [DllImport("opengl32.dll")]
    public static extern unsafe void glGenTextures(int n, uint* textures);

    [DllImport("opengl32.dll")]
    public static extern unsafe void glDeleteTextures(int n, uint* textures);

    /// <summary>
    /// The name is marshalled as an ANSI string, the default for DllImport; the pointers it returns
    /// belong to the rendering context that is current.
    /// </summary>
    [DllImport("opengl32.dll")]
    public static extern IntPtr wglGetProcAddress(string name);

    /// <summary>
    /// Handle of the current WGL rendering context, or 0.
    /// </summary>
    [DllImport("opengl32.dll")]
    public static extern IntPtr wglGetCurrentContext();

    /// <summary>
    /// Last fatal load/resolve failure message set by EnsureLoaded.
    /// </summary>
    public static string? LoadError { get; private set; }

    /// <summary>
    /// Resolves every pointer field on the first call and latches the result. Because
    /// wglGetProcAddress works on the current context, the first call must run where a GL context
    /// is current, or the failure sticks for the session.
    /// </summary>
    public static unsafe bool EnsureLoaded()
    {
      if (_loaded)
        return true;
      if (_failed)
        return false;
      // A single missing entry point aborts the whole load; pointers resolved before it stay
      // assigned, but _loaded stays false.
      try
      {
        glCreateShader = (delegate* unmanaged[Stdcall]<uint, uint>)Get("glCreateShader");
        glShaderSource = (delegate* unmanaged[Stdcall]<uint, int, byte**, int*, void>)Get("glShaderSource");
        glCompileShader = (delegate* unmanaged[Stdcall]<uint, void>)Get("glCompileShader");
        glGetShaderiv = (delegate* unmanaged[Stdcall]<uint, uint, int*, void>)Get("glGetShaderiv");
        glGetShaderInfoLog = (delegate* unmanaged[Stdcall]<uint, int, int*, byte*, void>)Get("glGetShaderInfoLog");
        glDeleteShader = (delegate* unmanaged[Stdcall]<uint, void>)Get("glDeleteShader");
        glCreateProgram = (delegate* unmanaged[Stdcall]<uint>)Get("glCreateProgram");
        glAttachShader = (delegate* unmanaged[Stdcall]<uint, uint, void>)Get("glAttachShader");
        glLinkProgram = (delegate* unmanaged[Stdcall]<uint, void>)Get("glLinkProgram");
        glGetProgramiv = (delegate* unmanaged[Stdcall]<uint, uint, int*, void>)Get("glGetProgramiv");
        glGetProgramInfoLog = (delegate* unmanaged[Stdcall]<uint, int, int*, byte*, void>)Get("glGetProgramInfoLog");
        glDeleteProgram = (delegate* unmanaged[Stdcall]<uint, void>)Get("glDeleteProgram");
        glUseProgram = (delegate* unmanaged[Stdcall]<uint, void>)Get("glUseProgram");
        glGetUniformLocation = (delegate* unmanaged[Stdcall]<uint, byte*, int>)Get("glGetUniformLocation");
        glUniform1i = (delegate* unmanaged[Stdcall]<int, int, void>)Get("glUniform1i");
        glUniform1f = (delegate* unmanaged[Stdcall]<int, float, void>)Get("glUniform1f");
        glUniform2f = (delegate* unmanaged[Stdcall]<int, float, float, void>)Get("glUniform2f");
        glUniform3f = (delegate* unmanaged[Stdcall]<int, float, float, float, void>)Get("glUniform3f");
        glUniformMatrix4fv = (delegate* unmanaged[Stdcall]<int, int, byte, float*, void>)Get("glUniformMatrix4fv");
        glGenBuffers = (delegate* unmanaged[Stdcall]<int, uint*, void>)Get("glGenBuffers");
        glDeleteBuffers = (delegate* unmanaged[Stdcall]<int, uint*, void>)Get("glDeleteBuffers");
        glBindBuffer = (delegate* unmanaged[Stdcall]<uint, uint, void>)Get("glBindBuffer");
        glBufferData = (delegate* unmanaged[Stdcall]<uint, IntPtr, void*, uint, void>)Get("glBufferData");
        glBufferSubData = (delegate* unmanaged[Stdcall]<uint, IntPtr, IntPtr, void*, void>)Get("glBufferSubData");
        glGenVertexArrays = (delegate* unmanaged[Stdcall]<int, uint*, void>)Get("glGenVertexArrays");
        glDeleteVertexArrays = (delegate* unmanaged[Stdcall]<int, uint*, void>)Get("glDeleteVertexArrays");
        glBindVertexArray = (delegate* unmanaged[Stdcall]<uint, void>)Get("glBindVertexArray");
        glEnableVertexAttribArray = (delegate* unmanaged[Stdcall]<uint, void>)Get("glEnableVertexAttribArray");
        glVertexAttribIPointer = (delegate* unmanaged[Stdcall]<uint, int, uint, int, void*, void>)Get("glVertexAttribIPointer");
        glVertexAttribDivisor = (delegate* unmanaged[Stdcall]<uint, uint, void>)Get("glVertexAttribDivisor");
        glDrawArraysInstanced = (delegate* unmanaged[Stdcall]<uint, int, int, int, void>)Get("glDrawArraysInstanced");
        glActiveTexture = (delegate* unmanaged[Stdcall]<uint, void>)Get("glActiveTexture");
        glTexBuffer = (delegate* unmanaged[Stdcall]<uint, uint, uint, void>)Get("glTexBuffer");
        glBlendFuncSeparate = (delegate* unmanaged[Stdcall]<uint, uint, uint, uint, void>)Get("glBlendFuncSeparate");
        glBlendEquationSeparate = (delegate* unmanaged[Stdcall]<uint, uint, void>)Get("glBlendEquationSeparate");
        // Set only after all 35 lookups have succeeded, so a true result means every pointer field
        // is non-null.
        _loaded = true;
      }
      catch (Exception e)
      {
        // No retry; the message is kept in LoadError for the draw path.
        _failed = true;
        // Holds the message from Get, for example one naming the first function that could not be
        // resolved.
        LoadError = e.Message;
      }
      return _loaded;
    }

    /// <summary>
    /// Looks up one function name and throws instead of returning an address that cannot be used,
    /// so the try block in EnsureLoaded sees a failure as an exception.
    /// </summary>
    private static IntPtr Get(string name)
    {
      IntPtr p = wglGetProcAddress(name);
      long v = p.ToInt64();
      // Any of these five returned values counts as a missing function.
      if (v == 0 || v == 1 || v == 2 || v == 3 || v == -1)
        throw new EntryPointNotFoundException($"OpenGL function '{name}' not available.");
      return p;
    }

    /// <summary>
    /// Reads one integer state value through a stack local. Pass only parameter names that return a
    /// single value. Under the GL standard a call that raises an error writes nothing, so an
    /// unknown name yields 0.
    /// </summary>
    public static unsafe int GetInt(uint pname)
    {
      int v = 0;
      glGetIntegerv(pname, &v);
      return v;
    }
  }
}
