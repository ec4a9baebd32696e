/*
 * Stand-in for the Windows API DLLs that Citadel Desk calls (user32.dll, gdi32.dll and the wgl*
 * functions of opengl32.dll), for running under Mono on X11. The GDI/WGL context calls make a GLX
 * context on the X window behind the control: under Mono's X11 driver a Control.Handle is that
 * X window's id, and the "device context" handed back by GetDC is the same id. The gl* functions
 * themselves are not here: the exe's .config maps them straight to Mesa's libGL.so.1. The other
 * user32 calls get plain answers (no cue banner is drawn, every window counts as enabled).
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

static Display *display;

static Display *open_display(void) {
    if (!display) { XInitThreads(); display = XOpenDisplay(NULL); }
    return display;
}

/* user32 */
void *GetDC(void *window) { return window; }
int ReleaseDC(void *window, void *dc) { (void)window; (void)dc; return 1; }
intptr_t SendMessage(void *window, int message, intptr_t w, const void *text) { (void)window; (void)message; (void)w; (void)text; return 0; }
intptr_t SendMessageW(void *window, int message, intptr_t w, const void *text) { return SendMessage(window, message, w, text); }
int IsWindowEnabled(void *window) { (void)window; return 1; }
int ShowScrollBar(void *window, int bar, int show) { (void)window; (void)bar; (void)show; return 1; }

/* gdi32: the X window keeps its own visual, so any requested format is accepted as format 1. */
int ChoosePixelFormat(void *dc, const void *descriptor) { (void)descriptor; return dc ? 1 : 0; }
int SetPixelFormat(void *dc, int format, const void *descriptor) { (void)descriptor; return dc && format == 1; }
int SwapBuffers(void *dc) {
    Display *d = open_display();
    if (!d || !dc) return 0;
    glXSwapBuffers(d, (GLXDrawable)(uintptr_t)dc);
    /* Mesa's software path sends the frame as requests on this connection: send them now. */
    XFlush(d);
    return 1;
}

/* opengl32 wgl*: a GLX context for the window's own visual. */
void *wglCreateContext(void *dc) {
    Display *d = open_display();
    XWindowAttributes attributes;
    XVisualInfo template, *info;
    int count = 0;
    GLXContext context;
    if (!d || !dc || !XGetWindowAttributes(d, (Window)(uintptr_t)dc, &attributes)) return NULL;
    template.visualid = XVisualIDFromVisual(attributes.visual);
    info = XGetVisualInfo(d, VisualIDMask, &template, &count);
    if (!info || count < 1) return NULL;
    context = glXCreateContext(d, info, NULL, True);
    XFree(info);
    return context;
}
int wglMakeCurrent(void *dc, void *context) {
    Display *d = open_display();
    if (!d) return 0;
    if (!context) return glXMakeCurrent(d, None, NULL);
    return glXMakeCurrent(d, (GLXDrawable)(uintptr_t)dc, (GLXContext)context);
}
int wglDeleteContext(void *context) {
    Display *d = open_display();
    if (!d || !context) return 0;
    glXDestroyContext(d, (GLXContext)context);
    return 1;
}
