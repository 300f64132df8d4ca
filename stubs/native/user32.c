/* Stand-in for Windows' user32.dll: the window functions the tray program's NativeAPI uses, over
 * X11. GetForegroundWindow, GetWindowRect, GetWindowThreadProcessId and GetGUIThreadInfo answer
 * from the X server. Hot keys and window events are served by a thread of the stand-in's own, with
 * its own X connection, started on first use: it grabs each hot key on the root window (also with
 * Caps Lock or Num Lock on) and, when it is pressed, posts WM_HOTKEY to the window that registered
 * it as Mono's WinForms takes a posted message (a ClientMessage of type _SWF_PostMessageAtom); and
 * it calls the window event hooks with EVENT_SYSTEM_FOREGROUND when the X focus moves to another
 * top-level window, EVENT_SYSTEM_MOVESIZESTART when a top-level window starts to change position
 * or size and EVENT_SYSTEM_MOVESIZEEND after half a second without a change. A window's process
 * is the client that created it (X-Resource); a "thread id" is that process id here. */
#define _GNU_SOURCE /* pipe2 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include "stub.h"

typedef struct {
    int32_t cbSize;
    int32_t flags;
    HWND hwndActive;
    HWND hwndFocus;
    HWND hwndCapture;
    HWND hwndMenuOwner;
    HWND hwndMoveSize;
    HWND hwndCaret;
    RECT rcCaret;
} GUITHREADINFO; /* 72 bytes on x86_64, as Marshal.SizeOf gives it */

typedef void (*WINEVENTPROC)(HANDLE hook, DWORD event, HWND hwnd, int32_t object, int32_t child,
                             DWORD thread, DWORD time);

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define EVENT_SYSTEM_FOREGROUND 3
#define EVENT_SYSTEM_MOVESIZESTART 10
#define EVENT_SYSTEM_MOVESIZEEND 11
#define WINEVENT_SKIPOWNPROCESS 2
#define MOVE_QUIET_MS 500
#define FOCUS_POLL_MS 100
#define MAX_ENTRIES 64
#define MAX_TOPLEVELS 512

static struct { HWND hwnd; int32_t id; uint32_t modifiers, vk; int used; } hotkeys[MAX_ENTRIES];
static struct {
    uintptr_t handle; /* 0 = free slot */
    DWORD event_min, event_max, process_id, thread_id, flags;
    WINEVENTPROC callback;
} hooks[MAX_ENTRIES];
static uintptr_t last_hook;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; /* guards hotkeys and hooks */
static Display *watch_dpy; /* the watcher thread's connection, set when it starts */
static int wake[2];        /* a byte in this pipe tells the watcher that the hot keys changed */

/* The watcher's own record of the top-level windows, to tell a move or resize from a restack. */
static struct { Window w; int x, y, width, height, moving; struct timespec changed; } tops[MAX_TOPLEVELS];

static void *watch(void *unused);

/* Starts the watcher once; call with lock held. 0 without a display. */
static int start_watcher(void)
{
    pthread_t thread;
    if (watch_dpy)
        return 1;
    if (pipe2(wake, O_CLOEXEC | O_NONBLOCK) != 0)
        return 0;
    if (!(watch_dpy = x_open_display()) || pthread_create(&thread, NULL, watch, NULL) != 0) {
        close(wake[0]);
        close(wake[1]);
        if (watch_dpy)
            XCloseDisplay(watch_dpy);
        watch_dpy = NULL;
        return 0;
    }
    pthread_detach(thread);
    return 1;
}

/* The key is grabbed by the watcher; WM_HOTKEY reaches hwnd when it is pressed. */
EXPORT BOOL RegisterHotKey(HWND hwnd, int32_t id, uint32_t modifiers, uint32_t vk)
{
    fprintf(stderr, "user32: RegisterHotKey hwnd=0x%lx id=%d mods=%u vk=%u\n",
            (unsigned long)(uintptr_t)hwnd, id, modifiers, vk);
    BOOL result = TRUE;
    int free_slot = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
            goto done;
        if (!hotkeys[i].used && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0 || !start_watcher()) {
        errno = free_slot < 0 ? ERROR_NOT_ENOUGH_MEMORY : ERROR_NOT_SUPPORTED;
        result = FALSE;
        goto done;
    }
    hotkeys[free_slot].hwnd = hwnd;
    hotkeys[free_slot].id = id;
    hotkeys[free_slot].modifiers = modifiers;
    hotkeys[free_slot].vk = vk;
    hotkeys[free_slot].used = 1;
    (void)!write(wake[1], "", 1);
done:
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT BOOL UnregisterHotKey(HWND hwnd, int32_t id)
{
    fprintf(stderr, "user32: UnregisterHotKey hwnd=0x%lx id=%d\n", (unsigned long)(uintptr_t)hwnd, id);
    BOOL found = FALSE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES && !found; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            (void)!write(wake[1], "", 1);
            found = TRUE;
        }
    }
    pthread_mutex_unlock(&lock);
    if (!found)
        errno = ERROR_HOTKEY_NOT_REGISTERED;
    return found;
}

/* The callback is kept by the caller; the watcher calls it for the events in [event_min, event_max]
 * of the windows of process_id and thread_id (0: any), but not of this process's own windows with
 * WINEVENT_SKIPOWNPROCESS. */
EXPORT HANDLE SetWinEventHook(DWORD event_min, DWORD event_max, HMODULE module, WINEVENTPROC callback,
                              DWORD process_id, DWORD thread_id, DWORD flags)
{
    (void)module;
    HANDLE handle = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES && !handle && start_watcher(); i++) {
        if (!hooks[i].handle) {
            hooks[i].handle = ++last_hook;
            hooks[i].event_min = event_min;
            hooks[i].event_max = event_max;
            hooks[i].callback = callback;
            hooks[i].process_id = process_id;
            hooks[i].thread_id = thread_id;
            hooks[i].flags = flags;
            handle = (HANDLE)hooks[i].handle;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

EXPORT BOOL UnhookWinEvent(HANDLE hook)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES && !found; i++) {
        if (hook && hooks[i].handle == (uintptr_t)hook) {
            hooks[i].handle = 0;
            found = TRUE;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The top-level window that has the X input focus, or NULL. */
EXPORT HWND GetForegroundWindow(void)
{
    return (HWND)(uintptr_t)x_focus_toplevel();
}

EXPORT BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    if (!rect) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    if (!x_window_rect((unsigned long)(uintptr_t)hwnd, rect)) {
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return FALSE;
    }
    return TRUE;
}

/* The id of the process that created the window (0 when the X server can't tell); the "thread id"
 * returned is that pid, or 1 when it is 0, so it is non-zero for any existing window. 0 for a
 * window that is gone. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *process_id)
{
    DWORD pid = 0;
    int exists = x_window_pid((unsigned long)(uintptr_t)hwnd, &pid);
    if (process_id)
        *process_id = pid;
    if (!exists)
        return 0;
    return pid ? pid : 1;
}

/* Whatever the thread: the focus top-level window as active and focus window, nothing captured,
 * no menu, no move/size loop, no caret. */
EXPORT BOOL GetGUIThreadInfo(DWORD thread_id, GUITHREADINFO *info)
{
    (void)thread_id;
    if (!info || info->cbSize != (int32_t)sizeof(GUITHREADINFO)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    if (!x_available()) {
        errno = ERROR_NOT_SUPPORTED;
        return FALSE;
    }
    HWND top = (HWND)(uintptr_t)x_focus_toplevel();
    *info = (GUITHREADINFO){ .cbSize = info->cbSize, .hwndActive = top, .hwndFocus = top };
    return TRUE;
}

/* The watcher thread, from here on: only it uses watch_dpy and tops. */

static unsigned int x_modifiers(uint32_t modifiers)
{
    return (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0);
}

/* The modifier bit that Num Lock sets, 0 when no modifier holds it. */
static unsigned int numlock_mask(Display *d)
{
    unsigned int mask = 0;
    KeyCode numlock = XKeysymToKeycode(d, XK_Num_Lock);
    XModifierKeymap *map = XGetModifierMapping(d);
    for (int i = 0; numlock && i < 8 * map->max_keypermod; i++)
        if (map->modifiermap[i] == numlock)
            mask = 1u << (i / map->max_keypermod);
    XFreeModifiermap(map);
    return mask;
}

/* Replaces this connection's key grabs with those of the registered hot keys. A letter's or a
 * digit's virtual key is its keysym. */
static void grab_hotkeys(Display *d, Window root)
{
    unsigned int numlock = numlock_mask(d);
    unsigned int locks[] = { 0, LockMask, numlock, LockMask | numlock };
    x_guard_begin(d);
    XUngrabKey(d, AnyKey, AnyModifier, root);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        KeyCode key = hotkeys[i].used ? XKeysymToKeycode(d, hotkeys[i].vk) : 0;
        for (int l = 0; key && l < 4; l++)
            XGrabKey(d, key, x_modifiers(hotkeys[i].modifiers) | locks[l], root, True, GrabModeAsync, GrabModeAsync);
    }
    pthread_mutex_unlock(&lock);
    if (!x_guard_end(d))
        fprintf(stderr, "user32: a hot key is grabbed by another X client\n");
}

/* Posts WM_HOTKEY to the windows whose hot key was pressed. */
static void post_hotkey(Display *d, XKeyEvent *key)
{
    XEvent post = { .xclient = { .type = ClientMessage, .format = 32,
                                 .message_type = XInternAtom(d, "_SWF_PostMessageAtom", False) } };
    unsigned int state = key->state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hotkeys[i].used && XKeysymToKeycode(d, hotkeys[i].vk) == key->keycode &&
            x_modifiers(hotkeys[i].modifiers) == state) {
            post.xclient.window = (Window)hotkeys[i].hwnd;
            post.xclient.data.l[0] = (long)hotkeys[i].hwnd;
            post.xclient.data.l[1] = WM_HOTKEY;
            post.xclient.data.l[2] = hotkeys[i].id;
            post.xclient.data.l[3] = 0;
            x_guard_begin(d);
            XSendEvent(d, post.xclient.window, False, NoEventMask, &post);
            x_guard_end(d);
        }
    }
    pthread_mutex_unlock(&lock);
}

struct hook_call { WINEVENTPROC callback; uintptr_t hook; DWORD event; Window w; };

static void *call_hook(void *arg)
{
    struct hook_call *call = arg;
    call->callback((HANDLE)call->hook, call->event, (HWND)call->w, 0, 0, 0, 0);
    return NULL;
}

/* Calls the hooks that take the event of window w; lock is not held while a callback runs, so it
 * may hook, unhook or register. Each call runs on a thread that ends after it: Mono attaches a
 * foreign thread that calls in, and at exit waits for each attached thread that still runs. */
static void raise_event(Display *d, DWORD event, Window w)
{
    DWORD pid = x_client_pid(d, w), thread = pid ? pid : 1;
    uintptr_t handles[MAX_ENTRIES];
    WINEVENTPROC callbacks[MAX_ENTRIES];
    int count = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hooks[i].handle && hooks[i].event_min <= event && event <= hooks[i].event_max &&
            (!hooks[i].process_id || hooks[i].process_id == pid) &&
            (!hooks[i].thread_id || hooks[i].thread_id == thread) &&
            !((hooks[i].flags & WINEVENT_SKIPOWNPROCESS) && pid == (DWORD)getpid())) {
            handles[count] = hooks[i].handle;
            callbacks[count++] = hooks[i].callback;
        }
    }
    pthread_mutex_unlock(&lock);
    for (int k = 0; k < count; k++) {
        int live = 0;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_ENTRIES; i++)
            live |= hooks[i].handle == handles[k];
        pthread_mutex_unlock(&lock);
        struct hook_call call = { callbacks[k], handles[k], event, w };
        pthread_t thread;
        if (live && pthread_create(&thread, NULL, call_hook, &call) == 0)
            pthread_join(thread, NULL);
    }
}

static int find_top(Window w)
{
    for (int i = 0; i < MAX_TOPLEVELS; i++)
        if (tops[i].w == w)
            return i;
    return -1;
}

/* A top-level window's new geometry: the first change starts a move or resize. */
static void configured(Display *d, Window w, int x, int y, int width, int height)
{
    int i = find_top(w);
    if (i < 0 && (i = find_top(0)) >= 0) {
        tops[i].w = w;
        tops[i].moving = 0;
    } else if (i < 0 || (tops[i].x == x && tops[i].y == y && tops[i].width == width && tops[i].height == height)) {
        return;
    } else {
        clock_gettime(CLOCK_MONOTONIC, &tops[i].changed);
        if (!tops[i].moving) {
            tops[i].moving = 1;
            raise_event(d, EVENT_SYSTEM_MOVESIZESTART, w);
        }
    }
    tops[i].x = x, tops[i].y = y, tops[i].width = width, tops[i].height = height;
}

/* Ends the moves and resizes that have been quiet for MOVE_QUIET_MS. */
static void end_quiet_moves(Display *d)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    for (int i = 0; i < MAX_TOPLEVELS; i++) {
        long quiet_ms = (now.tv_sec - tops[i].changed.tv_sec) * 1000 + (now.tv_nsec - tops[i].changed.tv_nsec) / 1000000;
        if (tops[i].w && tops[i].moving && quiet_ms >= MOVE_QUIET_MS) {
            tops[i].moving = 0;
            raise_event(d, EVENT_SYSTEM_MOVESIZEEND, tops[i].w);
        }
    }
}

static void *watch(void *unused)
{
    (void)unused;
    Display *d = watch_dpy;
    Window root = DefaultRootWindow(d), parent, *children = NULL;
    unsigned int count = 0;
    XSelectInput(d, root, SubstructureNotifyMask);
    x_guard_begin(d);
    XQueryTree(d, root, &root, &parent, &children, &count);
    for (unsigned int i = 0; i < count; i++) {
        XWindowAttributes a;
        if (XGetWindowAttributes(d, children[i], &a))
            configured(d, children[i], a.x, a.y, a.width, a.height);
    }
    if (children)
        XFree(children);
    x_guard_end(d);
    Window focus = x_focus_of(d);
    for (;;) {
        struct pollfd fds[2] = { { ConnectionNumber(d), POLLIN, 0 }, { wake[0], POLLIN, 0 } };
        poll(fds, 2, XPending(d) ? 0 : FOCUS_POLL_MS);
        char buffer[64];
        if (read(wake[0], buffer, sizeof buffer) > 0)
            grab_hotkeys(d, root);
        while (XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            XCreateWindowEvent *c = &e.xcreatewindow;
            XConfigureEvent *m = &e.xconfigure;
            Window gone = e.type == DestroyNotify ? e.xdestroywindow.window
                        : e.type == ReparentNotify && e.xreparent.parent != root ? e.xreparent.window : 0;
            if (e.type == KeyPress)
                post_hotkey(d, &e.xkey);
            else if (e.type == CreateNotify)
                configured(d, c->window, c->x, c->y, c->width, c->height);
            else if (e.type == ConfigureNotify)
                configured(d, m->window, m->x, m->y, m->width, m->height);
            else if (gone && find_top(gone) >= 0)
                tops[find_top(gone)].w = 0;
        }
        Window now = x_focus_of(d);
        if (now != focus) {
            focus = now;
            if (now)
                raise_event(d, EVENT_SYSTEM_FOREGROUND, now);
        }
        end_quiet_moves(d);
    }
    return NULL;
}
