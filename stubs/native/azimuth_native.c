/*
 * azimuth_native.c: a STAND-IN, not part of Azimuth Mapper. It plays the two Windows DLLs the
 * program calls (user32.dll and winmm.dll) when it runs under Mono on Linux, so it can be tried
 * here: stubs/start.sh builds it beside the exe and maps both names to it (Mono dllmap). It has
 * only these functions; every other import stays absent and the program's try/catch covers it.
 *
 * - GetAsyncKeyState: 0x8000 while the key or mouse button is down on the X display.
 * - GetForegroundWindow: the top-level window (child of the root) that holds the X keyboard focus;
 *   with PointerRoot focus (Xvfb with no window manager) the top-level window under the pointer.
 *   GetWindowThreadProcessId: the process of the X client that made the window (X-Resource).
 *   GetClassNameW, GetWindowTextW: WM_CLASS's class and WM_NAME. GetWindowRect, GetClientRect,
 *   ClientToScreen, GetCursorPos, SetCursorPos (XWarpPointer); MonitorFromWindow and
 *   GetMonitorInfoW see one monitor, the screen. Raw input, uxtheme and dwmapi stay absent.
 * - joyGetNumDevs, joyGetDevCapsW, joyGetPosEx: one stand-in wheel (joystick id 0), read from the
 *   text file named by the environment variable AZIMUTH_WHEEL and read again whenever the file
 *   changes, so editing the file while the program runs turns the "wheel". No variable or no file:
 *   no wheel. One key=value a line, '#' starts a comment line; a key left out reads 0 (hat: centred):
 *
 *     vid=046D                   USB vendor id, hex
 *     pid=C262                   USB product id, hex
 *     name=Logitech G920 Driving Force Racing Wheel USB    (cut to 31 characters, as winmm does)
 *     x=32767                    the six axes x y z r u v, 0..65535
 *     buttons=1,5                the held buttons, 1..32 (empty: none)
 *     hat=up-right               none, up, up-right, right, down-right, down, down-left, left, up-left
 *     pov=9000                   or the hat as an angle in hundredths of a degree (65535 = centred)
 *
 * Build: gcc -shared -fPIC -o libazimuth_native.so azimuth_native.c -lX11 -lXRes -lpthread
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- user32: GetAsyncKeyState ---- */

static Display *dpy;
static int opened;
static KeyCode codes[256][2];          /* the X keycodes of each virtual-key code */
static char keymap[32];                /* one bit per keycode */
static unsigned int pointerMask;
static long long takenUs = -1000000;

static long long NowUs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000LL + t.tv_nsec / 1000;
}

/* The keysyms of a Windows virtual-key code: the generic Shift, Ctrl and Alt have two. */
static int KeysymsOf(int vk, KeySym ks[2])
{
    if (vk >= 'A' && vk <= 'Z') { ks[0] = XK_a + (vk - 'A'); return 1; }
    if (vk >= '0' && vk <= '9') { ks[0] = XK_0 + (vk - '0'); return 1; }
    if (vk >= 0x60 && vk <= 0x69) { ks[0] = XK_KP_0 + (vk - 0x60); return 1; }
    if (vk >= 0x70 && vk <= 0x87) { ks[0] = XK_F1 + (vk - 0x70); return 1; }
    switch (vk)
    {
        case 0x08: ks[0] = XK_BackSpace; return 1;
        case 0x09: ks[0] = XK_Tab; return 1;
        case 0x0D: ks[0] = XK_Return; ks[1] = XK_KP_Enter; return 2;
        case 0x10: ks[0] = XK_Shift_L; ks[1] = XK_Shift_R; return 2;
        case 0x11: ks[0] = XK_Control_L; ks[1] = XK_Control_R; return 2;
        case 0x12: ks[0] = XK_Alt_L; ks[1] = XK_Alt_R; return 2;
        case 0x1B: ks[0] = XK_Escape; return 1;
        case 0x20: ks[0] = XK_space; return 1;
        case 0x21: ks[0] = XK_Prior; return 1;
        case 0x22: ks[0] = XK_Next; return 1;
        case 0x23: ks[0] = XK_End; return 1;
        case 0x24: ks[0] = XK_Home; return 1;
        case 0x25: ks[0] = XK_Left; return 1;
        case 0x26: ks[0] = XK_Up; return 1;
        case 0x27: ks[0] = XK_Right; return 1;
        case 0x28: ks[0] = XK_Down; return 1;
        case 0x2D: ks[0] = XK_Insert; return 1;
        case 0x2E: ks[0] = XK_Delete; return 1;
        case 0x6A: ks[0] = XK_KP_Multiply; return 1;
        case 0x6B: ks[0] = XK_KP_Add; return 1;
        case 0x6C: ks[0] = XK_KP_Separator; return 1;
        case 0x6D: ks[0] = XK_KP_Subtract; return 1;
        case 0x6E: ks[0] = XK_KP_Decimal; return 1;
        case 0x6F: ks[0] = XK_KP_Divide; return 1;
        case 0xA0: ks[0] = XK_Shift_L; return 1;
        case 0xA1: ks[0] = XK_Shift_R; return 1;
        case 0xA2: ks[0] = XK_Control_L; return 1;
        case 0xA3: ks[0] = XK_Control_R; return 1;
        case 0xA4: ks[0] = XK_Alt_L; return 1;
        case 0xA5: ks[0] = XK_Alt_R; return 1;
        case 0xBA: ks[0] = XK_semicolon; return 1;
        case 0xBB: ks[0] = XK_equal; return 1;
        case 0xBC: ks[0] = XK_comma; return 1;
        case 0xBD: ks[0] = XK_minus; return 1;
        case 0xBE: ks[0] = XK_period; return 1;
        case 0xBF: ks[0] = XK_slash; return 1;
        case 0xC0: ks[0] = XK_grave; return 1;
        case 0xDB: ks[0] = XK_bracketleft; return 1;
        case 0xDC: ks[0] = XK_backslash; return 1;
        case 0xDD: ks[0] = XK_bracketright; return 1;
        case 0xDE: ks[0] = XK_apostrophe; return 1;
    }
    return 0;
}

/* Opens this library's own connection to the display, once. Called under the lock. */
static void Open(void)
{
    if (opened) return;
    opened = 1;
    dpy = XOpenDisplay(NULL);
    for (int v = 0; dpy && v < 256; v++)
    {
        KeySym ks[2];
        int n = KeysymsOf(v, ks);
        for (int i = 0; i < n; i++) codes[v][i] = XKeysymToKeycode(dpy, ks[i]);
    }
}

short GetAsyncKeyState(int vk)
{
    int down = 0;
    pthread_mutex_lock(&lock);
    Open();
    if (dpy && vk > 0 && vk < 256)
    {
        /* The UI and the engine ask for dozens of keys a tick: one look at the display per millisecond. */
        long long now = NowUs();
        if (now - takenUs >= 1000)
        {
            Window root, child;
            int rx, ry, wx, wy;
            XQueryKeymap(dpy, keymap);
            XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &pointerMask);
            takenUs = now;
        }
        if (vk == 1) down = (pointerMask & Button1Mask) != 0;
        else if (vk == 2) down = (pointerMask & Button3Mask) != 0;
        else if (vk == 4) down = (pointerMask & Button2Mask) != 0;
        for (int i = 0; i < 2; i++)
        {
            KeyCode c = codes[vk][i];
            if (c && (keymap[c >> 3] & (1 << (c & 7)))) down = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return down ? (short)0x8000 : 0;
}

/* ---- user32: the foreground window, its owner, names and place, and the pointer ---- */

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;

uintptr_t GetForegroundWindow(void)
{
    Window w = None, root, parent, *kids;
    int revert, rx, ry, wx, wy;
    unsigned int n, mask;
    pthread_mutex_lock(&lock);
    Open();
    if (dpy)
    {
        Window top = DefaultRootWindow(dpy);
        XGetInputFocus(dpy, &w, &revert);
        /* PointerRoot: the keys go to the window under the pointer, so that one is in front. */
        if (w == PointerRoot) XQueryPointer(dpy, top, &root, &w, &rx, &ry, &wx, &wy, &mask);
        /* Else climb from the focus window to its top-level window, the child of the root. */
        else while (w != None && w != top)
        {
            if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) { w = None; break; }
            if (kids) XFree(kids);
            if (parent == top) break;
            w = parent;
        }
        if (w == top) w = None;
    }
    pthread_mutex_unlock(&lock);
    return w;
}

/* The process of the X client that made the window, from the X-Resource extension. */
unsigned int GetWindowThreadProcessId(uintptr_t hwnd, unsigned int *pid)
{
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    pid_t found = -1;
    pthread_mutex_lock(&lock);
    Open();
    if (dpy && hwnd && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n && found < 0; i++) found = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    pthread_mutex_unlock(&lock);
    if (found < 0) found = 0;
    if (pid) *pid = (unsigned int)found;
    return (unsigned int)found;        /* the thread: a process's first thread has the process's id */
}

/* Copies the item-th string of a text property as UTF-16, cut to max - 1 units and ended with 0 as
 * Windows does; returns the units copied. */
static int TextOf(uintptr_t hwnd, Atom prop, int item, uint16_t *out, int max)
{
    XTextProperty tp;
    char **list = NULL;
    int count = 0, len = 0;
    if (max <= 0) return 0;
    pthread_mutex_lock(&lock);
    Open();
    if (dpy && hwnd && XGetTextProperty(dpy, hwnd, &tp, prop))
    {
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success && item < count)
            for (const unsigned char *p = (const unsigned char *)list[item]; *p && len < max - 1; )
            {
                unsigned int c = *p++;
                int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
                c &= more ? 0x7F >> (more + 1) : 0x7F;
                while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
                if (c >= 0x10000)              /* a surrogate pair */
                {
                    if (len + 2 > max - 1) break;
                    out[len++] = (uint16_t)(0xD800 | (c - 0x10000) >> 10);
                    c = 0xDC00 | (c & 0x3FF);
                }
                out[len++] = (uint16_t)c;
            }
        if (list) XFreeStringList(list);
        XFree(tp.value);
    }
    pthread_mutex_unlock(&lock);
    out[len] = 0;
    return len;
}

int GetClassNameW(uintptr_t hwnd, uint16_t *name, int max) { return TextOf(hwnd, XA_WM_CLASS, 1, name, max); }
int GetWindowTextW(uintptr_t hwnd, uint16_t *text, int max) { return TextOf(hwnd, XA_WM_NAME, 0, text, max); }

/* The window's rectangle on the screen, border included, or from 0,0 as its client rectangle. */
static int RectOf(uintptr_t hwnd, RECT *r, int onScreen)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0, ok;
    pthread_mutex_lock(&lock);
    Open();
    ok = dpy && hwnd && XGetWindowAttributes(dpy, hwnd, &a)
        && (!onScreen || XTranslateCoordinates(dpy, hwnd, DefaultRootWindow(dpy), 0, 0, &x, &y, &child));
    pthread_mutex_unlock(&lock);
    if (ok)
    {
        int b = onScreen ? a.border_width : 0;
        *r = (RECT){ x - b, y - b, x + a.width + b, y + a.height + b };
    }
    return ok;
}

int GetWindowRect(uintptr_t hwnd, RECT *r) { return RectOf(hwnd, r, 1); }
int GetClientRect(uintptr_t hwnd, RECT *r) { return RectOf(hwnd, r, 0); }

int ClientToScreen(uintptr_t hwnd, POINT *p)
{
    Window child;
    int ok;
    pthread_mutex_lock(&lock);
    Open();
    ok = dpy && hwnd && XTranslateCoordinates(dpy, hwnd, DefaultRootWindow(dpy), p->x, p->y, &p->x, &p->y, &child);
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetCursorPos(POINT *p)
{
    Window root, child;
    int wx, wy, ok;
    unsigned int mask;
    pthread_mutex_lock(&lock);
    Open();
    ok = dpy && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &p->x, &p->y, &wx, &wy, &mask);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetCursorPos(int x, int y)
{
    int ok;
    pthread_mutex_lock(&lock);
    Open();
    ok = dpy != NULL;
    if (ok)
    {
        XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* One monitor, handle 1: the whole screen. */
uintptr_t MonitorFromWindow(uintptr_t hwnd, unsigned int flags)
{
    return 1;
}

int GetMonitorInfoW(uintptr_t monitor, MONITORINFO *mi)
{
    int ok;
    pthread_mutex_lock(&lock);
    Open();
    ok = dpy && monitor == 1 && mi->cbSize >= sizeof *mi;
    if (ok)
    {
        mi->rcMonitor = mi->rcWork = (RECT){ 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
        mi->dwFlags = 1;                   /* MONITORINFOF_PRIMARY */
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- winmm: the joystick functions ---- */

#define MAXPNAMELEN 32
#define JOYERR_NOERROR 0
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_INVALPARAM 11
#define JOYERR_PARMS 165
#define JOYERR_UNPLUGGED 167
#define JOYCAPS_ALL 0x3F               /* HASZ | HASR | HASU | HASV | HASPOV | POV4DIR */
#define JOYSTICKS 16                   /* what Windows' joyGetNumDevs says */

typedef uint16_t WCHAR;

#pragma pack(push, 1)                  /* as mmsystem.h */
typedef struct
{
    uint16_t wMid, wPid;
    WCHAR szPname[MAXPNAMELEN];
    uint32_t wXmin, wXmax, wYmin, wYmax, wZmin, wZmax;
    uint32_t wNumButtons, wPeriodMin, wPeriodMax;
    uint32_t wRmin, wRmax, wUmin, wUmax, wVmin, wVmax;
    uint32_t wCaps, wMaxAxes, wNumAxes, wMaxButtons;
    WCHAR szRegKey[MAXPNAMELEN];
    WCHAR szOEMVxD[260];
} JOYCAPSW;

typedef struct
{
    uint32_t dwSize, dwFlags;
    uint32_t dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
    uint32_t dwButtons, dwButtonNumber, dwPOV;
    uint32_t dwReserved1, dwReserved2;
} JOYINFOEX;
#pragma pack(pop)

static struct
{
    int present;
    unsigned vid, pid;
    char name[MAXPNAMELEN];
    unsigned axis[6];                  /* x y z r u v */
    unsigned buttons;                  /* bit n = button n + 1 */
    unsigned pov;
} wheel;
static struct stat seen;

static char *Trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    size_t n = strlen(s);
    while (n && strchr(" \t\r\n", s[n - 1])) s[--n] = 0;
    return s;
}

static void ReadWheelFile(FILE *f)
{
    static const char *hats[] = { "up", "up-right", "right", "down-right", "down", "down-left", "left", "up-left" };
    char line[512];
    memset(&wheel, 0, sizeof wheel);
    wheel.pov = 0xFFFF;
    while (fgets(line, sizeof line, f))
    {
        char *eq = strchr(line, '=');
        if (!eq || line[strspn(line, " \t")] == '#') continue;
        *eq = 0;
        char *key = Trim(line), *val = Trim(eq + 1);
        const char *axis = strchr("xyzruv", key[0] | 0x20);
        if (key[0] && !key[1] && axis)
        {
            long a = strtol(val, NULL, 10);
            wheel.axis[axis - "xyzruv"] = a < 0 ? 0 : a > 65535 ? 65535 : (unsigned)a;
        }
        else if (!strcasecmp(key, "vid")) wheel.vid = (unsigned)strtoul(val, NULL, 16);
        else if (!strcasecmp(key, "pid")) wheel.pid = (unsigned)strtoul(val, NULL, 16);
        else if (!strcasecmp(key, "name")) snprintf(wheel.name, sizeof wheel.name, "%s", val);
        else if (!strcasecmp(key, "pov")) wheel.pov = (unsigned)strtoul(val, NULL, 10);
        else if (!strcasecmp(key, "hat"))
        {
            wheel.pov = 0xFFFF;
            for (int i = 0; i < 8; i++) if (!strcasecmp(val, hats[i])) wheel.pov = i * 4500;
        }
        else if (!strcasecmp(key, "buttons"))
        {
            for (char *p = val; *p; )
            {
                long b = strtol(p, &p, 10);
                if (b >= 1 && b <= 32) wheel.buttons |= 1u << (b - 1);
                while (*p && (*p < '0' || *p > '9')) p++;
            }
        }
    }
    wheel.present = 1;
}

/* Reads the wheel file again when it has changed, appeared or gone. Called under the lock. */
static void Refresh(void)
{
    const char *path = getenv("AZIMUTH_WHEEL");
    struct stat st;
    if (!path || stat(path, &st) != 0) { wheel.present = 0; return; }
    if (wheel.present && st.st_ino == seen.st_ino && st.st_size == seen.st_size
        && st.st_mtim.tv_sec == seen.st_mtim.tv_sec && st.st_mtim.tv_nsec == seen.st_mtim.tv_nsec) return;
    FILE *f = fopen(path, "r");
    if (!f) { wheel.present = 0; return; }
    ReadWheelFile(f);
    fclose(f);
    seen = st;
}

unsigned int joyGetNumDevs(void)
{
    return JOYSTICKS;
}

unsigned int joyGetDevCapsW(uintptr_t id, JOYCAPSW *caps, unsigned int size)
{
    if (size != sizeof(JOYCAPSW)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&lock);
    Refresh();
    int ok = id == 0 && wheel.present;
    if (ok)
    {
        memset(caps, 0, sizeof *caps);
        caps->wMid = (uint16_t)wheel.vid;
        caps->wPid = (uint16_t)wheel.pid;
        for (int i = 0; wheel.name[i]; i++) caps->szPname[i] = (unsigned char)wheel.name[i];
        caps->wXmax = caps->wYmax = caps->wZmax = caps->wRmax = caps->wUmax = caps->wVmax = 65535;
        caps->wNumButtons = caps->wMaxButtons = 32;
        caps->wPeriodMin = 10;
        caps->wPeriodMax = 1000;
        caps->wCaps = JOYCAPS_ALL;
        caps->wMaxAxes = caps->wNumAxes = 6;
    }
    pthread_mutex_unlock(&lock);
    return ok ? JOYERR_NOERROR : MMSYSERR_NODRIVER;
}

unsigned int joyGetPosEx(unsigned int id, JOYINFOEX *info)
{
    if (id >= JOYSTICKS) return JOYERR_PARMS;
    pthread_mutex_lock(&lock);
    Refresh();
    int ok = id == 0 && wheel.present;
    if (ok)
    {
        info->dwXpos = wheel.axis[0];
        info->dwYpos = wheel.axis[1];
        info->dwZpos = wheel.axis[2];
        info->dwRpos = wheel.axis[3];
        info->dwUpos = wheel.axis[4];
        info->dwVpos = wheel.axis[5];
        info->dwButtons = wheel.buttons;
        info->dwButtonNumber = (uint32_t)__builtin_popcount(wheel.buttons);
        info->dwPOV = wheel.pov;
    }
    pthread_mutex_unlock(&lock);
    return ok ? JOYERR_NOERROR : JOYERR_UNPLUGGED;
}
