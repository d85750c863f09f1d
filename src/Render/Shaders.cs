/*
 * Holds the GLSL 3.30 source for a Gaussian-splat renderer as two string constants. The vertex
 * stage reads one splat per aIndex and picks a quad corner with gl_VertexID 0 to 3. It fetches
 * that splat's packed data from a buffer texture and drops it by mask, crop box, frustum or alpha.
 * It can add spherical-harmonic color for the view direction, then projects the 3D covariance into
 * a screen ellipse whose axes stretch the corner. The fragment stage turns the corner coordinate
 * into a Gaussian falloff, and the two stages must be linked together because vColor and vPos pair
 * by name.
 */
namespace GaussianSplat.Render
{
  /// <summary>
  /// A stateless holder: both members are compile-time constant strings, so the shader text is
  /// fixed in the assembly.
  /// </summary>
  internal static class Shaders
  {
    /// <summary>
    /// Each splat takes three uvec4 texels in uData: center bits in t0.xyz, RGBA8 with red in the
    /// low byte in t0.w, and the six upper-triangle covariance floats in t1 and t2.xy. A culled
    /// vertex gets z = 2 with w = 1, which lies outside clip space. shCoeff sign-extends one byte;
    /// for k = 1, c = 2 that is byte 5, in word 1 at shift 8, shifted left 16, arithmetically right
    /// 24, then divided by 127. The 0.3 on the diagonal sets a minimum footprint; with a = 4.3, d =
    /// 1.3 and b = 0 the major axis is (1, 0) and the half-axes sqrt(2λ) are about 2.93 and 1.61
    /// pixels.
    /// </summary>
    public const string Vertex = @"#version 330 core
layout(location = 0) in uint aIndex;

uniform usamplerBuffer uData;
uniform mat4 uModelView;
uniform mat4 uProj;
uniform vec2 uViewport;
uniform vec2 uFocal;
uniform float uOrtho;
uniform float uSplatScale;
uniform float uGamma;   // 1 = sRGB output; >1 when Rhino gamma-corrects the frame (linear workflow)

// View-dependent color: non-DC SH coefficients as signed bytes, [coeff][rgb], shTexels uvec4 per splat.
uniform usamplerBuffer uSH;
uniform int uShDegree;   // 0..3 (already limited by the user setting)
uniform int uShTexels;   // texels per splat in uSH
uniform vec3 uCamPos;    // camera position in splat-local coordinates (perspective)
uniform vec3 uCamDir;    // view direction in splat-local coordinates (parallel)

// Crop: splats whose center falls outside the unit cube of uLocalToBox are skipped, as are masked floaters.
uniform mat4 uLocalToBox;
uniform usamplerBuffer uMask;
uniform int uUseMask;

out vec4 vColor;
out vec2 vPos;

const vec2 corners[4] = vec2[4](vec2(-2.0, -2.0), vec2(2.0, -2.0), vec2(-2.0, 2.0), vec2(2.0, 2.0));

void cull() { gl_Position = vec4(0.0, 0.0, 2.0, 1.0); vColor = vec4(0.0); vPos = vec2(0.0); }

uint shWords[12];

vec3 shCoeff(int k)
{
  vec3 r;
  for (int c = 0; c < 3; c++)
  {
    int b = k * 3 + c;
    uint w = shWords[b >> 2];
    int s = (b & 3) * 8;
    r[c] = float(int(w << uint(24 - s)) >> 24) / 127.0;
  }
  return r;
}

// Kerbl et al. 3DGS SH evaluation (degree 1-3, DC handled by the base color).
vec3 shColor(int splat, vec3 dir)
{
  int base = splat * uShTexels;
  for (int t = 0; t < 3; t++)
  {
    uvec4 v = t < uShTexels ? texelFetch(uSH, base + t) : uvec4(0u);
    shWords[t * 4] = v.x; shWords[t * 4 + 1] = v.y; shWords[t * 4 + 2] = v.z; shWords[t * 4 + 3] = v.w;
  }

  float x = dir.x, y = dir.y, z = dir.z;
  vec3 res = 0.4886025119029199 * (-y * shCoeff(0) + z * shCoeff(1) - x * shCoeff(2));
  if (uShDegree > 1)
  {
    float xx = x * x, yy = y * y, zz = z * z, xy = x * y, yz = y * z, xz = x * z;
    res += 1.0925484305920792 * xy * shCoeff(3)
         - 1.0925484305920792 * yz * shCoeff(4)
         + 0.31539156525252005 * (2.0 * zz - xx - yy) * shCoeff(5)
         - 1.0925484305920792 * xz * shCoeff(6)
         + 0.5462742152960396 * (xx - yy) * shCoeff(7);
    if (uShDegree > 2)
    {
      res += -0.5900435899266435 * y * (3.0 * xx - yy) * shCoeff(8)
           + 2.890611442640554 * xy * z * shCoeff(9)
           - 0.4570457994644658 * y * (4.0 * zz - xx - yy) * shCoeff(10)
           + 0.3731763325901154 * z * (2.0 * zz - 3.0 * xx - 3.0 * yy) * shCoeff(11)
           - 0.4570457994644658 * x * (4.0 * zz - xx - yy) * shCoeff(12)
           + 1.445305721320277 * z * (xx - yy) * shCoeff(13)
           - 0.5900435899266435 * x * (xx - 3.0 * yy) * shCoeff(14);
    }
  }
  return res;
}

void main()
{
  int base = int(aIndex) * 3;
  uvec4 t0 = texelFetch(uData, base);
  uvec4 t1 = texelFetch(uData, base + 1);
  uvec4 t2 = texelFetch(uData, base + 2);

  vec3 center = uintBitsToFloat(t0.xyz);
  if (uUseMask != 0 && texelFetch(uMask, int(aIndex)).r != 0u) { cull(); return; }
  vec3 bp = (uLocalToBox * vec4(center, 1.0)).xyz;
  if (any(lessThan(bp, vec3(0.0))) || any(greaterThan(bp, vec3(1.0)))) { cull(); return; }
  vec4 cam = uModelView * vec4(center, 1.0);
  vec4 clip = uProj * cam;
  float w = clip.w;
  if (w <= 0.0) { cull(); return; }
  float lim = 1.2 * w;
  if (clip.z < -w || clip.z > w || abs(clip.x) > lim || abs(clip.y) > lim) { cull(); return; }

  uint c = t0.w;
  vColor = vec4(float(c & 255u), float((c >> 8) & 255u), float((c >> 16) & 255u), float(c >> 24)) / 255.0;
  if (vColor.a < 1.0 / 255.0) { cull(); return; }
  if (uShDegree > 0)
  {
    vec3 dir = uOrtho > 0.5 ? uCamDir : center - uCamPos;
    float dl = length(dir);
    if (dl > 0.0) vColor.rgb = clamp(vColor.rgb + shColor(int(aIndex), dir / dl), 0.0, 1.0);
  }
  vColor.rgb = pow(vColor.rgb, vec3(uGamma));

  vec4 a1 = uintBitsToFloat(t1);
  vec2 a2 = uintBitsToFloat(t2.xy);
  float s2 = uSplatScale * uSplatScale;
  mat3 Vrk = mat3(a1.x, a1.y, a1.z,
                  a1.y, a1.w, a2.x,
                  a1.z, a2.x, a2.y) * s2;

  mat3 J;
  if (uOrtho > 0.5)
  {
    J = mat3(uFocal.x, 0.0, 0.0,
             0.0, uFocal.y, 0.0,
             0.0, 0.0, 0.0);
  }
  else
  {
    float z = cam.z;                       // negative in front of the camera
    float limX = 1.3 / uProj[0][0];
    float limY = 1.3 / uProj[1][1];
    float tx = clamp(cam.x / -z, -limX, limX) * -z;
    float ty = clamp(cam.y / -z, -limY, limY) * -z;
    J = mat3(-uFocal.x / z, 0.0, 0.0,
             0.0, -uFocal.y / z, 0.0,
             uFocal.x * tx / (z * z), uFocal.y * ty / (z * z), 0.0);
  }

  mat3 T = J * mat3(uModelView);
  mat3 cov2d = T * Vrk * transpose(T);

  float a = cov2d[0][0] + 0.3;
  float b = cov2d[0][1];
  float d = cov2d[1][1] + 0.3;
  float mid = 0.5 * (a + d);
  float rad = length(vec2(0.5 * (a - d), b));
  float l1 = mid + rad;
  float l2 = mid - rad;
  if (l2 <= 0.0) { cull(); return; }

  // Major-axis eigenvector. Use the form without cancellation: when a >= d, (l1 - d) >= (a - d) is
  // well conditioned, whereas (l1 - a) is pure float noise for near axis-aligned splats and would
  // flip the ellipse 90 degrees.
  vec2 dir = a >= d ? vec2(l1 - d, b) : vec2(b, l1 - a);
  float len = length(dir);
  dir = len > 1e-20 ? dir / len : (a >= d ? vec2(1.0, 0.0) : vec2(0.0, 1.0));
  vec2 major = min(sqrt(2.0 * l1), 1024.0) * dir;
  vec2 minor = min(sqrt(2.0 * l2), 1024.0) * vec2(dir.y, -dir.x);

  vec2 corner = corners[gl_VertexID];
  vPos = corner;
  vec2 ndc = clip.xy / w;
  gl_Position = vec4(ndc + (corner.x * major + corner.y * minor) * 2.0 / uViewport, clip.z / w, 1.0);
}
";

    /// <summary>
    /// vPos spans -2 to 2 across the quad, and each corner was scaled by sqrt(2λ) pixels, so
    /// exp(-|vPos|²) equals the Gaussian exp(-x²/2λ) along each axis. Fragments beyond radius 2,
    /// about 2.8 standard deviations, are discarded, as are those whose weighted alpha falls under
    /// one 8-bit step. Color leaves premultiplied by that weight: at vPos = (1, 0) with alpha 0.5,
    /// B = 0.5 times e^-1, about 0.18.
    /// </summary>
    public const string Fragment = @"#version 330 core
in vec4 vColor;
in vec2 vPos;
layout(location = 0) out vec4 fragColor;

void main()
{
  float A = -dot(vPos, vPos);
  if (A < -4.0) discard;
  float B = exp(A) * vColor.a;
  if (B < 1.0 / 255.0) discard;
  fragColor = vec4(B * vColor.rgb, B);
}
";
  }
}
