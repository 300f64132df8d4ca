/* Stand-in helper for the window queries of user32.dll and dwmapi.dll (shared, not exported):
 * the X11 side. Own connection to $DISPLAY, opened on first use; callers are on the program's
 * UI thread. A Windows HWND is an X window id here. X errors (a window that vanished) are caught
 * around each query and reported as failure, without disturbing the error handler Mono's
 * WinForms installed for its own connection. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include "stub.h"

static Display *dpy;
static XErrorHandler previous_handler;
static int x_error;

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        x_error = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

int x_available(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy != NULL;
}

static void guard_begin(void)
{
    x_error = 0;
    previous_handler = XSetErrorHandler(on_x_error);
}

/* 1 when no X error happened since guard_begin. */
static int guard_end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous_handler);
    return !x_error;
}

/* Climbs to the ancestor whose parent is the root; 0 for the root itself or on error. */
static Window toplevel_of(Window w)
{
    while (w) {
        Window root, parent, *children = NULL;
        unsigned int count;
        if (!XQueryTree(dpy, w, &root, &parent, &children, &count))
            return 0;
        if (children)
            XFree(children);
        if (w == root)
            return 0;
        if (parent == root)
            return w;
        w = parent;
    }
    return 0;
}

unsigned long x_focus_toplevel(void)
{
    if (!x_available())
        return 0;
    Window focus;
    int revert;
    guard_begin();
    XGetInputFocus(dpy, &focus, &revert);
    Window top = (focus == None || focus == PointerRoot) ? 0 : toplevel_of(focus);
    if (!guard_end())
        return 0;
    return top;
}

int x_window_rect(unsigned long w, RECT *r)
{
    if (!w || !x_available())
        return 0;
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    guard_begin();
    int ok = XGetWindowAttributes(dpy, w, &a) &&
             XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child);
    if (!guard_end() || !ok)
        return 0;
    r->Left = x - a.border_width;
    r->Top = y - a.border_width;
    r->Right = x + a.width + a.border_width;
    r->Bottom = y + a.height + a.border_width;
    return 1;
}

int x_window_pid(unsigned long w, DWORD *pid)
{
    *pid = 0;
    if (!w || !x_available())
        return 0;
    XWindowAttributes a;
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    guard_begin();
    int ok = XGetWindowAttributes(dpy, w, &a) &&
             XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                                XA_CARDINAL, &type, &format, &count, &after, &data) == Success;
    if (!guard_end())
        ok = 0;
    if (ok && data && type == XA_CARDINAL && format == 32 && count == 1)
        *pid = (DWORD) * (unsigned long *)data; /* format 32 items come back as longs */
    if (data)
        XFree(data);
    return ok;
}
