/* Stand-in for the Windows desktop calls that BrilaNorLauncher declares with DllImport from
 * user32.dll, kernel32.dll and iphlpapi.dll, which Mono does not have. Built three times:
 * -DUSER32 gives libuser32.so, -DKERNEL32 libkernel32.so, -DIPHLPAPI libiphlpapi.so.
 * Each call answers as a desktop with no other windows and no mouse input would. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

#ifdef USER32
int GetWindowLong(void *h, int i) { return 0; }
int SetWindowLong(void *h, int i, int v) { return 0; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int SetWindowTextW(void *h, const uint16_t *text) { return 1; }
int GetWindowTextW(void *h, uint16_t *text, int max) { if (max > 0) text[0] = 0; return 0; }
int ScreenToClient(void *h, POINT *p) { return 1; }
int GetClientRect(void *h, RECT *r) { r->left = r->top = r->right = r->bottom = 0; return 1; }
void *GetForegroundWindow(void) { return 0; }
int EnumWindows(int (*walk)(void *, intptr_t), intptr_t l) { return 1; }   /* no windows to walk */
int IsWindowVisible(void *h) { return 0; }
int SetForegroundWindow(void *h) { return 1; }
int BringWindowToTop(void *h) { return 1; }
int ShowWindow(void *h, int cmd) { return 0; }
int IsIconic(void *h) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) { }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
/* A hook handle that is never called: this desktop has no mouse input to report. */
void *SetWindowsHookEx(int id, void *fn, void *mod, unsigned thread) { static int hook; return &hook; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { return 0; }
#endif

#ifdef KERNEL32
void *GetModuleHandleW(const uint16_t *name) { static int module; return name ? 0 : &module; }
#endif

#ifdef IPHLPAPI
/* ERROR_NOT_SUPPORTED: the connection table is unavailable here. */
unsigned GetExtendedTcpTable(void *table, int *size, int order, int af, int tableClass, int reserved) { return 50; }
#endif
