/* Stand-in helper for the window queries of user32.dll and dwmapi.dll (shared, not exported):
 * the X11 side. The queries use a connection of their own to $DISPLAY, opened on first use; their
 * callers are on the program's UI thread. A Windows HWND is an X window id here. X errors on the
 * stand-ins' connections (a window that vanished) are caught and reported as failure by one
 * error handler, installed once, that hands every other connection's errors on to the handler
 * Mono's WinForms installed for its own. */
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include "stub.h"

#define MAX_DISPLAYS 2

static Display *dpy;
static Display *own[MAX_DISPLAYS];
static volatile int own_error[MAX_DISPLAYS];
static XErrorHandler previous_handler;
static int handler_installed;
static pthread_mutex_t open_lock = PTHREAD_MUTEX_INITIALIZER;

static int on_x_error(Display *d, XErrorEvent *e)
{
    for (int i = 0; i < MAX_DISPLAYS; i++) {
        if (own[i] && d == own[i]) {
            own_error[i] = 1;
            return 0;
        }
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

Display *x_open_display(void)
{
    pthread_mutex_lock(&open_lock);
    Display *d = NULL;
    int i = 0;
    while (i < MAX_DISPLAYS && own[i])
        i++;
    if (i < MAX_DISPLAYS && (d = XOpenDisplay(NULL))) {
        if (!handler_installed++)
            previous_handler = XSetErrorHandler(on_x_error);
        own[i] = d;
    }
    pthread_mutex_unlock(&open_lock);
    return d;
}

static volatile int *error_flag(Display *d)
{
    for (int i = 0; i < MAX_DISPLAYS; i++)
        if (own[i] == d)
            return &own_error[i];
    return &own_error[0];
}

void x_guard_begin(Display *d)
{
    *error_flag(d) = 0;
}

int x_guard_end(Display *d)
{
    XSync(d, False);
    return !*error_flag(d);
}

int x_available(void)
{
    if (!dpy)
        dpy = x_open_display();
    return dpy != NULL;
}

/* Climbs to the ancestor whose parent is the root; 0 for the root itself or on error. */
Window x_toplevel_of(Display *d, Window w)
{
    while (w) {
        Window root, parent, *children = NULL;
        unsigned int count;
        if (!XQueryTree(d, w, &root, &parent, &children, &count))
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

Window x_focus_of(Display *d)
{
    Window focus;
    int revert;
    x_guard_begin(d);
    XGetInputFocus(d, &focus, &revert);
    Window top = (focus == None || focus == PointerRoot) ? 0 : x_toplevel_of(d, focus);
    return x_guard_end(d) ? top : 0;
}

unsigned long x_focus_toplevel(void)
{
    return x_available() ? x_focus_of(dpy) : 0;
}

int x_window_rect(unsigned long w, RECT *r)
{
    if (!w || !x_available())
        return 0;
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    x_guard_begin(dpy);
    int ok = XGetWindowAttributes(dpy, w, &a) &&
             XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child);
    if (!x_guard_end(dpy) || !ok)
        return 0;
    r->Left = x - a.border_width;
    r->Top = y - a.border_width;
    r->Right = x + a.width + a.border_width;
    r->Bottom = y + a.height + a.border_width;
    return 1;
}

DWORD x_client_pid(Display *d, Window w)
{
    XResClientIdSpec spec = { .client = w, .mask = XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    DWORD pid = 0;
    x_guard_begin(d);
    Status ok = XResQueryClientIds(d, 1, &spec, &count, &ids);
    if (x_guard_end(d) && ok == Success) {
        for (long i = 0; i < count; i++) {
            pid_t p = XResGetClientPid(&ids[i]);
            if (p > 0)
                pid = (DWORD)p;
        }
    }
    if (ids)
        XResClientIdsDestroy(count, ids);
    return pid;
}

int x_window_pid(unsigned long w, DWORD *pid)
{
    *pid = 0;
    if (!w || !x_available())
        return 0;
    XWindowAttributes a;
    x_guard_begin(dpy);
    int ok = XGetWindowAttributes(dpy, w, &a);
    if (!x_guard_end(dpy) || !ok)
        return 0;
    *pid = x_client_pid(dpy, w);
    return 1;
}
