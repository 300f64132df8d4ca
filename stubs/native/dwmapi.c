/* Stand-in for Windows' dwmapi.dll: DwmGetWindowAttribute for DWMWA_EXTENDED_FRAME_BOUNDS only,
 * the window's rectangle on the screen read from X11 (there is no invisible resize border to
 * leave out, so it equals GetWindowRect's). */
#include "stub.h"

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define S_OK 0
#define E_HANDLE ((HRESULT)0x80070006)
#define E_INVALIDARG ((HRESULT)0x80070057)

EXPORT HRESULT DwmGetWindowAttribute(HWND hwnd, DWORD attribute, void *value, DWORD size)
{
    if (attribute != DWMWA_EXTENDED_FRAME_BOUNDS || !value || size != sizeof(RECT))
        return E_INVALIDARG;
    RECT r;
    if (!x_window_rect((unsigned long)(uintptr_t)hwnd, &r))
        return E_HANDLE;
    *(RECT *)value = r;
    return S_OK;
}
