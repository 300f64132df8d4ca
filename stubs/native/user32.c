/* Stand-in for Windows' user32.dll: the window functions the tray program's NativeAPI uses
 * (GetForegroundWindow, GetWindowRect, GetWindowThreadProcessId, GetGUIThreadInfo) over X11,
 * and RegisterHotKey/UnregisterHotKey, SetWinEventHook/UnhookWinEvent as bookkeeping only:
 * no hotkey message and no window event is ever delivered. */
#include <errno.h>
#include <stdio.h>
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

#define MAX_ENTRIES 64

static struct { HWND hwnd; int32_t id; int used; } hotkeys[MAX_ENTRIES];
static uintptr_t hooks[MAX_ENTRIES]; /* live SetWinEventHook handles, 0 = free slot */
static uintptr_t last_hook;

EXPORT BOOL RegisterHotKey(HWND hwnd, int32_t id, uint32_t modifiers, uint32_t vk)
{
    fprintf(stderr, "user32: RegisterHotKey hwnd=0x%lx id=%d mods=%u vk=%u\n",
            (unsigned long)(uintptr_t)hwnd, id, modifiers, vk);
    int free_slot = -1;
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
            return TRUE;
        if (!hotkeys[i].used && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return FALSE;
    }
    hotkeys[free_slot].hwnd = hwnd;
    hotkeys[free_slot].id = id;
    hotkeys[free_slot].used = 1;
    return TRUE;
}

EXPORT BOOL UnregisterHotKey(HWND hwnd, int32_t id)
{
    fprintf(stderr, "user32: UnregisterHotKey hwnd=0x%lx id=%d\n", (unsigned long)(uintptr_t)hwnd, id);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            return TRUE;
        }
    }
    errno = ERROR_HOTKEY_NOT_REGISTERED;
    return FALSE;
}

/* Returns a new handle; the callback is kept by the caller and never called here. */
EXPORT HANDLE SetWinEventHook(DWORD event_min, DWORD event_max, HMODULE module, void *callback,
                              DWORD process_id, DWORD thread_id, DWORD flags)
{
    (void)event_min, (void)event_max, (void)module, (void)callback;
    (void)process_id, (void)thread_id, (void)flags;
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (!hooks[i]) {
            hooks[i] = ++last_hook;
            return (HANDLE)hooks[i];
        }
    }
    return NULL;
}

EXPORT BOOL UnhookWinEvent(HANDLE hook)
{
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hook && hooks[i] == (uintptr_t)hook) {
            hooks[i] = 0;
            return TRUE;
        }
    }
    return FALSE;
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

/* Process id from the window's _NET_WM_PID (0 without it); the "thread id" returned is that pid,
 * or 1 when it is 0, so it is non-zero for any existing window. 0 for a window that is gone. */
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
