/* Stand-in helpers shared by the native stand-ins for the Windows DLLs (kernel32, user32, dwmapi,
 * wtsapi32, wfapi, shlwapi): Win32 type names as the P/Invoke callers pass them on x86_64 Linux,
 * the export marker, and the host-data and X11 helpers (hidden, not exported). */
#ifndef STUB_H
#define STUB_H

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;          /* Win32 BOOL: 32-bit, non-zero is TRUE */
typedef uint32_t DWORD;
typedef uint16_t USHORT;
typedef int32_t HRESULT;
typedef void *HANDLE;
typedef void *HWND;
typedef void *HMODULE;
typedef struct { int32_t Left, Top, Right, Bottom; } RECT;

#define TRUE 1
#define FALSE 0

/* Win32 error codes; Mono's Marshal.GetLastWin32Error reads errno after a SetLastError=true call. */
#define ERROR_FILE_NOT_FOUND        2
#define ERROR_INVALID_HANDLE        6
#define ERROR_NOT_ENOUGH_MEMORY     8
#define ERROR_NOT_SUPPORTED         50
#define ERROR_INVALID_PARAMETER     87
#define ERROR_MOD_NOT_FOUND         126
#define ERROR_PROC_NOT_FOUND        127
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_HOTKEY_NOT_REGISTERED 1419

/* hostdata.c: the JSON file named by $NETHEALTH_HOST_DATA, read afresh on every call. */
/* Top-level "Protocol": Console 0, ICA 1, RDP 2; -1 when the file or the value can't be read. */
int host_protocol(void);
/* Top-level "ServerOS": 1 true, 0 false; -1 when the file or the value can't be read. */
int host_server_os(void);

/* x11win.c: X11 window helpers (own connection to $DISPLAY, opened on first use). */
/* Top-level window (child of the root) that holds the input focus, or 0. */
unsigned long x_focus_toplevel(void);
/* The window's rectangle on the screen, border included; 0 when the window can't be read. */
int x_window_rect(unsigned long w, RECT *r);
/* 1 if the window exists; then *pid is the id of the process that created it (X-Resource) or 0. */
int x_window_pid(unsigned long w, DWORD *pid);
/* 1 when the display could be opened. */
int x_available(void);

#ifdef X_PROTOCOL /* for the files that include Xlib.h first */
/* A new connection whose X errors are caught: between x_guard_begin and x_guard_end, which gives
 * 1 when none happened. At most two are open; NULL without a display. */
Display *x_open_display(void);
void x_guard_begin(Display *d);
int x_guard_end(Display *d);
/* The ancestor of w that is a child of the root, the top-level window that holds the focus, and
 * the id of the process that created w; 0 when there is none or it can't be read. */
Window x_toplevel_of(Display *d, Window w);
Window x_focus_of(Display *d);
DWORD x_client_pid(Display *d, Window w);
#endif

#endif
