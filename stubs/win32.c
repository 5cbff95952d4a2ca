/* Off Windows only: the Windows calls that Native.cs declares (user32, dwmapi, gdi32, kernel32), built as
   libuser32.so, libdwmapi.so, libgdi32.so and libkernel32.so from this one file. It stands in for a Windows
   desktop with no window manager behind it: there is no window menu, messages go nowhere, no window is
   maximized, minimized or under the pointer, and the rest succeeds and does nothing. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef void *HANDLE;
typedef struct { int32_t x, y; } POINT;

int32_t DwmSetWindowAttribute(HANDLE hwnd, int32_t attribute, int32_t *value, int32_t size) { return 0; }

HANDLE GetSystemMenu(HANDLE hwnd, BOOL revert) { return 0; }
BOOL AppendMenuW(HANDLE menu, uint32_t flags, size_t id, const uint16_t *text) { return 1; }
BOOL AppendMenu(HANDLE menu, uint32_t flags, size_t id, const uint16_t *text) { return 1; }
BOOL EnableMenuItem(HANDLE menu, uint32_t id, uint32_t enable) { return 0; }
uint32_t CheckMenuItem(HANDLE menu, uint32_t id, uint32_t check) { return 0; }
uint32_t GetMenuState(HANDLE menu, uint32_t id, uint32_t flags) { return 0xFFFFFFFF; }
uint32_t TrackPopupMenuEx(HANDLE menu, uint32_t flags, int32_t x, int32_t y, HANDLE hwnd, HANDLE params) { return 0; }

BOOL ShowWindow(HANDLE hwnd, int32_t command) { return 1; }
BOOL SetForegroundWindow(HANDLE hwnd) { return 1; }
BOOL AllowSetForegroundWindow(int32_t processId) { return 1; }
HANDLE WindowFromPoint(POINT point) { return 0; }
HANDLE GetAncestor(HANDLE hwnd, uint32_t flags) { return 0; }
BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 1; }
BOOL IsZoomed(HANDLE hwnd) { return 0; }
BOOL IsIconic(HANDLE hwnd) { return 0; }
uint32_t GetDpiForWindow(HANDLE hwnd) { return 96; }
int32_t GetSystemMetricsForDpi(int32_t index, uint32_t dpi) { return 4; }
BOOL TrackMouseEvent(void *track) { return 1; }
/* The value is left as the caller set it. */
BOOL SystemParametersInfo(uint32_t action, uint32_t param, BOOL *value, uint32_t winIni) { return 1; }

/* Nothing is delivered: no other window is there to receive it. */
BOOL PostMessage(HANDLE hwnd, int32_t msg, intptr_t wParam, intptr_t lParam) { return 1; }
intptr_t SendMessage(HANDLE hwnd, int32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }

/* Windows gives each name its own id from 0xC000 up, the same one every time it is asked for. */
static uint16_t **names;
static int named;

uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    size_t length = 0;
    while (name[length]) length++;
    for (int i = 0; i < named; i++)
        if (!memcmp(names[i], name, (length + 1) * 2)) return 0xC000 + i;
    names = realloc(names, (named + 1) * sizeof *names);
    names[named] = memcpy(malloc((length + 1) * 2), name, (length + 1) * 2);
    return 0xC000 + named++;
}
uint32_t RegisterWindowMessage(const uint16_t *name) { return RegisterWindowMessageW(name); }

BOOL SetLayeredWindowAttributes(HANDLE hwnd, int32_t key, uint8_t alpha, uint32_t flags) { return 1; }
BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, POINT *at, void *size, HANDLE src, POINT *from, int32_t key,
                         void *blend, int32_t flags) { return 1; }
/* Handles only need to be non-zero; nothing reads through them. */
HANDLE GetDC(HANDLE hwnd) { return (HANDLE)1; }
int32_t ReleaseDC(HANDLE hwnd, HANDLE dc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)1; }
BOOL DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { return (HANDLE)1; }
BOOL DeleteObject(HANDLE object) { return 1; }

static uint32_t executionState;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = executionState;
    executionState = flags;
    return before;
}
