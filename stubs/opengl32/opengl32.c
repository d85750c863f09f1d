/*
 * Stand-in for Windows' opengl32.dll, over Mesa through EGL.
 *
 * The plug-in's GL.cs imports the GL 1.1 entry points and wglGetProcAddress/wglGetCurrentContext
 * from opengl32.dll. Here the two wgl calls forward to EGL, and the GL 1.1 functions resolve through
 * libGL, which this library is linked against (-Wl,--no-as-needed -lEGL -lGL).
 *
 * It also holds the stand-in host's frame: a surfaceless EGL display, an OpenGL 3.3 core context and
 * a framebuffer with RGBA8 colour and depth of the view's size, made current for one redraw by
 * standin_begin_frame and read back by standin_end_frame.
 */
#define GL_GLEXT_PROTOTYPES
#include <stddef.h>
#include <EGL/egl.h>
#include <EGL/eglext.h>
#include <GL/gl.h>
#include <GL/glext.h>

void *wglGetProcAddress(const char *name) { return (void *)eglGetProcAddress(name); }

void *wglGetCurrentContext(void) { return eglGetCurrentContext(); }

static EGLDisplay display = EGL_NO_DISPLAY;
static EGLContext context = EGL_NO_CONTEXT;
static GLuint framebuffer, colorBuffer, depthBuffer;
static int frameWidth, frameHeight;
static int state; /* 0 not tried yet, 1 ready, -1 no OpenGL here */

static int init(void)
{
  PFNEGLGETPLATFORMDISPLAYEXTPROC getPlatformDisplay =
    (PFNEGLGETPLATFORMDISPLAYEXTPROC)eglGetProcAddress("eglGetPlatformDisplayEXT");
  if (!getPlatformDisplay) return 0;
  display = getPlatformDisplay(EGL_PLATFORM_SURFACELESS_MESA, EGL_DEFAULT_DISPLAY, NULL);
  if (display == EGL_NO_DISPLAY || !eglInitialize(display, NULL, NULL) || !eglBindAPI(EGL_OPENGL_API)) return 0;
  const EGLint attributes[] = {
    EGL_CONTEXT_MAJOR_VERSION, 3, EGL_CONTEXT_MINOR_VERSION, 3,
    EGL_CONTEXT_OPENGL_PROFILE_MASK, EGL_CONTEXT_OPENGL_CORE_PROFILE_BIT, EGL_NONE };
  context = eglCreateContext(display, EGL_NO_CONFIG_KHR, EGL_NO_CONTEXT, attributes);
  if (context == EGL_NO_CONTEXT || !eglMakeCurrent(display, EGL_NO_SURFACE, EGL_NO_SURFACE, context)) return 0;
  glGenFramebuffers(1, &framebuffer);
  glGenRenderbuffers(1, &colorBuffer);
  glGenRenderbuffers(1, &depthBuffer);
  return 1;
}

/* Makes the context current with the frame bound, sized and cleared; 0 when OpenGL is not available. */
int standin_begin_frame(int width, int height, float red, float green, float blue)
{
  if (state == 0) state = init() ? 1 : -1;
  if (state < 0 || !eglMakeCurrent(display, EGL_NO_SURFACE, EGL_NO_SURFACE, context)) return 0;
  glBindFramebuffer(GL_FRAMEBUFFER, framebuffer);
  if (width != frameWidth || height != frameHeight)
  {
    glBindRenderbuffer(GL_RENDERBUFFER, colorBuffer);
    glRenderbufferStorage(GL_RENDERBUFFER, GL_RGBA8, width, height);
    glBindRenderbuffer(GL_RENDERBUFFER, depthBuffer);
    glRenderbufferStorage(GL_RENDERBUFFER, GL_DEPTH_COMPONENT24, width, height);
    glFramebufferRenderbuffer(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_RENDERBUFFER, colorBuffer);
    glFramebufferRenderbuffer(GL_FRAMEBUFFER, GL_DEPTH_ATTACHMENT, GL_RENDERBUFFER, depthBuffer);
    frameWidth = width;
    frameHeight = height;
  }
  glViewport(0, 0, width, height);
  glClearColor(red, green, blue, 1.0f);
  glClearDepth(1.0);
  glDepthMask(GL_TRUE);
  glClear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);
  return 1;
}

/* Reads the frame back (RGBA, bottom row first) and releases the context from this thread. */
void standin_end_frame(unsigned char *rgba)
{
  glFinish();
  glPixelStorei(GL_PACK_ALIGNMENT, 1);
  glReadPixels(0, 0, frameWidth, frameHeight, GL_RGBA, GL_UNSIGNED_BYTE, rgba);
  eglMakeCurrent(display, EGL_NO_SURFACE, EGL_NO_SURFACE, EGL_NO_CONTEXT);
}
