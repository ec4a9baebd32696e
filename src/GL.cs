/*
 * Declares Win32 and legacy OpenGL entry points, called directly through P/Invoke with no wrapper
 * logic. The usual order is GetDC on a window, ChoosePixelFormat then SetPixelFormat with a filled
 * PFD, wglCreateContext and wglMakeCurrent, and only then the gl* calls, finishing each frame with
 * SwapBuffers. Teardown reverses it: wglMakeCurrent with a null context, wglDeleteContext, then
 * ReleaseDC.
 */
using System;
using System.Runtime.InteropServices;
internal static class GL {
    /// <summary>
    /// Every DC obtained here must be returned with ReleaseDC on the same window handle.
    /// </summary>
    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct PFD {
        public ushort size, version; public uint flags;
        public byte pixelType, colorBits, redBits, redShift, greenBits, greenShift,
            blueBits, blueShift, alphaBits, alphaShift, accumBits, accumRed, accumGreen,
            accumBlue, accumAlpha, depthBits, stencilBits, auxBuffers, layerType, reserved;
        public uint layerMask, visibleMask, damageMask;
    }
    [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD p);
    [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int i, ref PFD p);
    /// <summary>
    /// Only presents a frame if the chosen pixel format is double buffered.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);
    /// <summary>
    /// Fails unless SetPixelFormat has already succeeded on this DC.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern IntPtr wglCreateContext(IntPtr dc);
    /// <summary>
    /// Binds the context to the calling thread, so every later gl* call must run on that same
    /// thread.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
    [DllImport("opengl32.dll")] public static extern bool wglDeleteContext(IntPtr rc);
    [DllImport("opengl32.dll")] public static extern void glEnable(uint a);
    [DllImport("opengl32.dll")] public static extern void glDisable(uint a);
    [DllImport("opengl32.dll")] public static extern void glCullFace(uint a);
    [DllImport("opengl32.dll")] public static extern void glBlendFunc(uint a, uint b);
    [DllImport("opengl32.dll")] public static extern void glClearColor(float r, float g, float b, float a);
    [DllImport("opengl32.dll")] public static extern void glClear(uint a);
    /// <summary>
    /// Takes a byte because GLboolean is one unsigned byte: pass 0 or 1.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glDepthMask(byte b);
    [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int w, int h);
    [DllImport("opengl32.dll")] public static extern void glMatrixMode(uint m);
    [DllImport("opengl32.dll")] public static extern void glLoadIdentity();
    [DllImport("opengl32.dll")] public static extern void glFrustum(double l, double r, double b, double t, double n, double f);
    [DllImport("opengl32.dll")] public static extern void glRotated(double a, double x, double y, double z);
    [DllImport("opengl32.dll")] public static extern void glTranslated(double x, double y, double z);
    /// <summary>
    /// Returns the first of n consecutive display list names, or 0 on failure.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern uint glGenLists(int n);
    [DllImport("opengl32.dll")] public static extern void glNewList(uint l, uint m);
    [DllImport("opengl32.dll")] public static extern void glEndList();
    [DllImport("opengl32.dll")] public static extern void glCallList(uint l);
    [DllImport("opengl32.dll")] public static extern void glDeleteLists(uint l, int n);
    [DllImport("opengl32.dll")] public static extern void glEnableClientState(uint a);
    [DllImport("opengl32.dll")] public static extern void glDisableClientState(uint a);
    /// <summary>
    /// The pointer is read when glDrawArrays runs, so the memory must stay pinned until the draw
    /// finishes.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glVertexPointer(int n, uint t, int stride, IntPtr p);
    [DllImport("opengl32.dll")] public static extern void glColorPointer(int n, uint t, int stride, IntPtr p);
    [DllImport("opengl32.dll")] public static extern void glDrawArrays(uint mode, int first, int count);
    [DllImport("opengl32.dll")] public static extern void glFlush();
    /// <summary>
    /// Writes into caller-owned unmanaged memory; the buffer must hold every row, including any
    /// padding set by glPixelStorei.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glReadPixels(int x,int y,int w,int h,uint format,uint type,IntPtr data);
    [DllImport("opengl32.dll")] public static extern void glPixelStorei(uint n,int v);
    /// <summary>
    /// Returns a pointer to a static ANSI string owned by the driver, valid only while a context is
    /// current.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern IntPtr glGetString(uint n);
    /// <summary>
    /// The out parameter has room for one name only, so n must be 1.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glGenTextures(int n,out uint id);
    [DllImport("opengl32.dll")] public static extern void glDeleteTextures(int n,ref uint id);
    [DllImport("opengl32.dll")] public static extern void glBindTexture(uint target,uint id);
    [DllImport("opengl32.dll")] public static extern void glTexParameteri(uint target,uint name,int value);
    [DllImport("opengl32.dll")] public static extern void glTexImage2D(uint target,int level,int internalFormat,int w,int h,int border,uint format,uint type,IntPtr pixels);
    [DllImport("opengl32.dll")] public static extern void glTexCoordPointer(int size,uint type,int stride,IntPtr pointer);
    [DllImport("opengl32.dll")] public static extern void glAlphaFunc(uint func,float reference);
}
