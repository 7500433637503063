/*
 * Stand-in for user32.dll, mapped by dllmap (CommonToolLibrary.dll.config, and 003's): the
 * window and monitor calls of SimpleScreenshot and the SendMessage of the Extensions, on X11
 * (the display in $DISPLAY, e.g. Xvfb's). Window handles are X window ids, as Mono's WinForms
 * gives them (a Control's Handle is its X client window). Coordinates are those of the X root
 * window, as Mono's Graphics.CopyFromScreen takes them.
 *
 * Monitors are XRandR's (RandR 1.5 monitors, libXrandr.so.2 loaded at run time); without them
 * the root window is the one monitor. The work area is _NET_WORKAREA, where a window manager
 * sets it, within the monitor. The virtual screen of GetSystemMetrics bounds all monitors.
 *
 * EnumWindows lists the top-level windows, topmost first (a window manager's frame counts as
 * the client window inside it); GetWindowThreadProcessId finds a window's process through the
 * X-Resource extension (libXRes.so.1, loaded at run time) or _NET_WM_PID, and gives the process
 * id as the thread id too. GetWindowRect is the X window's rectangle, border included.
 *
 * PrintWindow. Mono's Graphics.GetHdc (libgdiplus's GdipGetDC) answers the GpGraphics pointer
 * itself as the HDC, and marks the graphics busy: every drawing call on it answers ObjectBusy
 * until ReleaseHdc. So PrintWindow takes the HDC as that GpGraphics, reads the window's pixels
 * with XGetImage (from the root window, clipped to the screen, when the window itself cannot
 * give them), releases the graphics, draws the pixels at 0,0 through libgdiplus
 * (GdipCreateBitmapFromScan0, GdipDrawImageRectI) and marks it busy again, so the caller's
 * ReleaseHdc pairs as on Windows. Only TrueColor visuals are read; the flags are ignored (the
 * window's image is its whole X window).
 *
 * SendMessage. Mono's WinForms runs its window procedures in managed code and handles neither
 * WM_SETREDRAW nor EM_SETCUEBANNER (it has no cue banner at all), so no native call can reach
 * what these do on Windows. The stand-in keeps, per window, what they set, and shows it where
 * user32 shows it: after WM_SETREDRAW FALSE, IsWindowVisible answers FALSE until WM_SETREDRAW
 * TRUE (Windows clears WS_VISIBLE the same way), and EM_GETCUEBANNER gives back the text that
 * EM_SETCUEBANNER set. The window's drawing itself is not held back, and no cue text is drawn.
 * Both overloads of NativeMethods and 003's reach the one export: hWnd, message, a WPARAM read
 * as 32 bits for these messages (a BOOL, an int or a uint) and an LPARAM (an integer or a
 * UTF-16 string). Other messages answer 0.
 *
 * Failures return FALSE with errno set to the Win32 error code, which Mono hands to
 * Marshal.GetLastWin32Error for SetLastError DllImports.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_MONITOR_HANDLE 1461
#define ERROR_DC_NOT_FOUND 1425

#define SM_CXSCREEN 0
#define SM_CYSCREEN 1
#define SM_XVIRTUALSCREEN 76
#define SM_YVIRTUALSCREEN 77
#define SM_CXVIRTUALSCREEN 78
#define SM_CYVIRTUALSCREEN 79
#define SM_CMONITORS 80
#define SM_SAMEDISPLAYFORMAT 81

#define WM_SETREDRAW 0x000B
#define EM_SETCUEBANNER 0x1501
#define EM_GETCUEBANNER 0x1502
#define GW_OWNER 4

#define MAX_MONITORS 16
#define MAX_STATES 256

typedef struct {
    int32_t left, top, right, bottom;
} RECT;

typedef struct {
    uint32_t cbSize;
    RECT rcMonitor;
    RECT rcWork;
    uint32_t dwFlags;
} MONITORINFO;

typedef int (*MONITORENUMPROC)(void *monitor, void *hdc, RECT *rect, intptr_t data);
typedef int (*WNDENUMPROC)(void *hwnd, intptr_t data);

/* ---- the X connection ---- */

static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int trapped;
static XErrorHandler previous;

/* X errors on this connection are noted, not fatal; those of others (Mono's) go on as before. */
static int trap(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        trapped = e->error_code;
        return 0;
    }
    return previous != NULL ? previous(d, e) : 0;
}

/* Locks the connection, opening it the first time; NULL without a display. */
static Display *begin(void)
{
    pthread_mutex_lock(&xlock);
    if (dpy == NULL)
        dpy = XOpenDisplay(NULL);
    if (dpy == NULL) {
        pthread_mutex_unlock(&xlock);
        return NULL;
    }
    trapped = 0;
    previous = XSetErrorHandler(trap);
    return dpy;
}

/* Unlocks the connection; the X error met since begin, or 0. */
static int end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous);
    int error = trapped;
    pthread_mutex_unlock(&xlock);
    return error;
}

static int fail(int code)
{
    errno = code;
    return 0;
}

/* ---- monitors ---- */

struct monitor {
    RECT area, work;
    int primary;
};

/* XRandR 1.5's XRRMonitorInfo */
typedef struct {
    Atom name;
    Bool primary;
    Bool automatic;
    int noutput;
    int x, y, width, height;
    int mwidth, mheight;
    XID *outputs;
} RandrMonitor;

static int randr_monitors(Display *d, Window root, struct monitor *out)
{
    static void *lib;
    static int tried;
    static Bool (*query)(Display *, int *, int *);
    static Status (*version)(Display *, int *, int *);
    static RandrMonitor *(*get)(Display *, Window, Bool, int *);
    static void (*release)(RandrMonitor *);
    if (!tried) {
        tried = 1;
        lib = dlopen("libXrandr.so.2", RTLD_NOW | RTLD_LOCAL);
        if (lib != NULL) {
            query = (Bool (*)(Display *, int *, int *))dlsym(lib, "XRRQueryExtension");
            version = (Status (*)(Display *, int *, int *))dlsym(lib, "XRRQueryVersion");
            get = (RandrMonitor *(*)(Display *, Window, Bool, int *))dlsym(lib, "XRRGetMonitors");
            release = (void (*)(RandrMonitor *))dlsym(lib, "XRRFreeMonitors");
        }
    }
    int event, error, major = 0, minor = 0, n = 0;
    if (query == NULL || version == NULL || get == NULL || release == NULL || !query(d, &event, &error)
        || !version(d, &major, &minor) || major * 100 + minor < 105)
        return 0;
    RandrMonitor *m = get(d, root, True, &n);
    if (m == NULL)
        return 0;
    if (n > MAX_MONITORS)
        n = MAX_MONITORS;
    for (int i = 0; i < n; i++) {
        out[i].area = (RECT){ m[i].x, m[i].y, m[i].x + m[i].width, m[i].y + m[i].height };
        out[i].primary = m[i].primary;
    }
    release(m);
    return n;
}

static RECT intersect(RECT a, RECT b)
{
    RECT r = { a.left > b.left ? a.left : b.left, a.top > b.top ? a.top : b.top,
               a.right < b.right ? a.right : b.right, a.bottom < b.bottom ? a.bottom : b.bottom };
    if (r.right < r.left)
        r.right = r.left;
    if (r.bottom < r.top)
        r.bottom = r.top;
    return r;
}

/* The monitors, the primary marked; connection locked. */
static int monitors(Display *d, struct monitor *out)
{
    Window root = DefaultRootWindow(d);
    int n = randr_monitors(d, root, out);
    if (n == 0) {
        XWindowAttributes a;
        XGetWindowAttributes(d, root, &a);
        out[0] = (struct monitor){ { 0, 0, a.width, a.height }, { 0 }, 1 };
        n = 1;
    }
    int primary = 0;
    for (int i = 0; i < n; i++)
        primary |= out[i].primary;
    if (!primary)
        out[0].primary = 1;

    RECT work = { INT32_MIN / 2, INT32_MIN / 2, INT32_MAX / 2, INT32_MAX / 2 };
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    Atom workarea = XInternAtom(d, "_NET_WORKAREA", True);
    if (workarea != None
        && XGetWindowProperty(d, root, workarea, 0, 4, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success
        && data != NULL && format == 32 && count == 4) {
        long *v = (long *)data;
        work = (RECT){ (int32_t)v[0], (int32_t)v[1], (int32_t)(v[0] + v[2]), (int32_t)(v[1] + v[3]) };
    }
    if (data != NULL)
        XFree(data);
    for (int i = 0; i < n; i++)
        out[i].work = intersect(out[i].area, work);
    return n;
}

EXPORT int GetSystemMetrics(int index)
{
    struct monitor m[MAX_MONITORS];
    Display *d = begin();
    if (d == NULL)
        return 0;
    int n = monitors(d, m);
    end();

    RECT all = m[0].area, primary = m[0].area;
    for (int i = 0; i < n; i++) {
        if (m[i].primary)
            primary = m[i].area;
        all.left = m[i].area.left < all.left ? m[i].area.left : all.left;
        all.top = m[i].area.top < all.top ? m[i].area.top : all.top;
        all.right = m[i].area.right > all.right ? m[i].area.right : all.right;
        all.bottom = m[i].area.bottom > all.bottom ? m[i].area.bottom : all.bottom;
    }
    switch (index) {
    case SM_CXSCREEN: return primary.right - primary.left;
    case SM_CYSCREEN: return primary.bottom - primary.top;
    case SM_XVIRTUALSCREEN: return all.left;
    case SM_YVIRTUALSCREEN: return all.top;
    case SM_CXVIRTUALSCREEN: return all.right - all.left;
    case SM_CYVIRTUALSCREEN: return all.bottom - all.top;
    case SM_CMONITORS: return n;
    case SM_SAMEDISPLAYFORMAT: return 1;
    default: return 0;
    }
}

EXPORT int EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC callback, intptr_t data)
{
    struct monitor m[MAX_MONITORS];
    if (callback == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    Display *d = begin();
    if (d == NULL)
        return fail(ERROR_NOT_SUPPORTED);
    int n = monitors(d, m);
    end();
    /* the callback runs unlocked: it calls GetMonitorInfo */
    for (int i = 0; i < n; i++) {
        RECT r = clip != NULL ? intersect(m[i].area, *clip) : m[i].area;
        if (r.right == r.left || r.bottom == r.top)
            continue;
        if (!callback((void *)(intptr_t)(i + 1), hdc, &r, data))
            return 0;
    }
    errno = 0;
    return 1;
}

static int monitor_info(void *monitor, MONITORINFO *info, int wide)
{
    struct monitor m[MAX_MONITORS];
    if (info == NULL || info->cbSize < sizeof(MONITORINFO))
        return fail(ERROR_INVALID_PARAMETER);
    Display *d = begin();
    if (d == NULL)
        return fail(ERROR_INVALID_MONITOR_HANDLE);
    int n = monitors(d, m);
    end();
    intptr_t i = (intptr_t)monitor - 1;
    if (i < 0 || i >= n)
        return fail(ERROR_INVALID_MONITOR_HANDLE);
    info->rcMonitor = m[i].area;
    info->rcWork = m[i].work;
    info->dwFlags = m[i].primary ? 1 : 0;   /* MONITORINFOF_PRIMARY */
    /* MONITORINFOEX: the device name follows, 32 characters */
    char name[32];
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", (int)i + 1);
    if (!wide && info->cbSize >= sizeof(MONITORINFO) + 32)
        memcpy((char *)(info + 1), name, sizeof name);
    if (wide && info->cbSize >= sizeof(MONITORINFO) + 64)
        for (int k = 0; k < 32; k++)
            ((uint16_t *)(info + 1))[k] = (uint16_t)(unsigned char)name[k];
    errno = 0;
    return 1;
}

EXPORT int GetMonitorInfo(void *monitor, MONITORINFO *info)
{
    return monitor_info(monitor, info, 0);
}

EXPORT int GetMonitorInfoA(void *monitor, MONITORINFO *info)
{
    return monitor_info(monitor, info, 0);
}

EXPORT int GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    return monitor_info(monitor, info, 1);
}

/* ---- windows ---- */

static Window window_of(void *hwnd)
{
    return (Window)(uintptr_t)hwnd;
}

/* The window inside a window manager's frame that carries WM_STATE, or 0; connection locked. */
static Window client_in(Display *d, Window w, Atom wmState, int depth)
{
    Atom type = None;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    XGetWindowProperty(d, w, wmState, 0, 0, False, AnyPropertyType, &type, &format, &count, &after, &data);
    if (data != NULL)
        XFree(data);
    if (type != None)
        return w;
    Window root, parent, *children = NULL, found = 0;
    unsigned int n = 0;
    if (depth > 0 && XQueryTree(d, w, &root, &parent, &children, &n))
        for (unsigned int i = 0; i < n && !found; i++)
            found = client_in(d, children[i], wmState, depth - 1);
    if (children != NULL)
        XFree(children);
    return found;
}

EXPORT int EnumWindows(WNDENUMPROC callback, intptr_t data)
{
    if (callback == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    Display *d = begin();
    if (d == NULL)
        return fail(ERROR_NOT_SUPPORTED);
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n);
    Window *list = malloc((n + 1) * sizeof(Window));
    Atom wmState = XInternAtom(d, "WM_STATE", False);
    for (unsigned int i = 0; list != NULL && i < n; i++) {
        /* XQueryTree lists bottom first */
        Window w = children[n - 1 - i], client = client_in(d, w, wmState, 2);
        list[i] = client != 0 ? client : w;
    }
    if (children != NULL)
        XFree(children);
    end();
    if (list == NULL)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    /* the callback runs unlocked: it calls back into this library */
    int all = 1;
    for (unsigned int i = 0; i < n && all; i++)
        all = callback((void *)(uintptr_t)list[i], data) != 0;
    free(list);
    errno = 0;
    return all;
}

/* The process that made the window: X-Resource's client id, else _NET_WM_PID; 0 if unknown. */
static long window_pid(Display *d, Window w)
{
    typedef struct { XID client; unsigned int mask; } Spec;
    typedef struct { Spec spec; long length; void *value; } Value;
    static void *lib;
    static int tried;
    static Status (*query)(Display *, long, Spec *, long *, Value **);
    static pid_t (*pidOf)(Value *);
    static void (*destroy)(long, Value *);
    if (!tried) {
        tried = 1;
        lib = dlopen("libXRes.so.1", RTLD_NOW | RTLD_LOCAL);
        if (lib != NULL) {
            query = (Status (*)(Display *, long, Spec *, long *, Value **))dlsym(lib, "XResQueryClientIds");
            pidOf = (pid_t (*)(Value *))dlsym(lib, "XResGetClientPid");
            destroy = (void (*)(long, Value *))dlsym(lib, "XResClientIdsDestroy");
        }
    }
    long pid = 0;
    int event, error;
    if (query != NULL && pidOf != NULL && destroy != NULL && XQueryExtension(d, "X-Resource", &event, &event, &error)) {
        Spec spec = { w, 1 << 1 };    /* XRES_CLIENT_ID_PID_MASK */
        long n = 0;
        Value *values = NULL;
        if (query(d, 1, &spec, &n, &values) == Success) {
            for (long i = 0; i < n && pid <= 0; i++)
                pid = pidOf(&values[i]);
            destroy(n, values);
        }
    }
    if (pid > 0)
        return pid;

    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    Atom wmPid = XInternAtom(d, "_NET_WM_PID", True);
    if (wmPid != None
        && XGetWindowProperty(d, w, wmPid, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success
        && data != NULL && format == 32 && count == 1)
        pid = *(long *)data;
    if (data != NULL)
        XFree(data);
    return pid > 0 ? pid : 0;
}

EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    Display *d = begin();
    if (d == NULL)
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    XWindowAttributes a;
    long pid = XGetWindowAttributes(d, window_of(hwnd), &a) ? window_pid(d, window_of(hwnd)) : 0;
    int error = end();
    if (error || pid == 0) {
        if (processId != NULL)
            *processId = 0;
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    }
    if (processId != NULL)
        *processId = (uint32_t)pid;
    errno = 0;
    return (uint32_t)pid;   /* the main thread's id is the process id */
}

EXPORT void *GetWindow(void *hwnd, uint32_t command)
{
    if (command != GW_OWNER) {
        errno = ERROR_NOT_SUPPORTED;
        return NULL;
    }
    Display *d = begin();
    if (d == NULL) {
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return NULL;
    }
    Window owner = 0;
    XGetTransientForHint(d, window_of(hwnd), &owner);
    int error = end();
    errno = error ? ERROR_INVALID_WINDOW_HANDLE : 0;
    return error ? NULL : (void *)(uintptr_t)owner;
}

/* ---- per-window state of SendMessage ---- */

struct state {
    Window window;
    int redrawOff;
    int cueWhenFocused;
    uint16_t *cue;
};

static struct state states[MAX_STATES];
static pthread_mutex_t stateLock = PTHREAD_MUTEX_INITIALIZER;

/* The window's state, made when create is set; stateLock held. */
static struct state *state_of(Window w, int create)
{
    struct state *empty = NULL;
    for (int i = 0; i < MAX_STATES; i++) {
        if (states[i].window == w)
            return &states[i];
        if (states[i].window == 0 && empty == NULL)
            empty = &states[i];
    }
    if (!create)
        return NULL;
    if (empty == NULL) {
        /* full: the oldest goes */
        free(states[0].cue);
        memmove(&states[0], &states[1], (MAX_STATES - 1) * sizeof states[0]);
        empty = &states[MAX_STATES - 1];
    }
    memset(empty, 0, sizeof *empty);
    empty->window = w;
    return empty;
}

static void drop_if_plain(struct state *s)
{
    if (!s->redrawOff && s->cue == NULL)
        memset(s, 0, sizeof *s);
}

static int redraw_off(Window w)
{
    pthread_mutex_lock(&stateLock);
    struct state *s = state_of(w, 0);
    int off = s != NULL && s->redrawOff;
    pthread_mutex_unlock(&stateLock);
    return off;
}

EXPORT int IsWindowVisible(void *hwnd)
{
    Display *d = begin();
    if (d == NULL)
        return 0;
    XWindowAttributes a;
    int viewable = XGetWindowAttributes(d, window_of(hwnd), &a) && a.map_state == IsViewable;
    if (end())
        return 0;
    return viewable && !redraw_off(window_of(hwnd));
}

static int window_exists(Window w)
{
    Display *d = begin();
    if (d == NULL)
        return 0;
    XWindowAttributes a;
    int ok = XGetWindowAttributes(d, w, &a) != 0;
    return !end() && ok;
}

static size_t wide_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

EXPORT intptr_t SendMessage(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    Window w = window_of(hwnd);
    if (!window_exists(w)) {
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return 0;
    }
    intptr_t result = 0;
    pthread_mutex_lock(&stateLock);
    switch (message) {
    case WM_SETREDRAW: {
        struct state *s = state_of(w, 1);
        s->redrawOff = (uint32_t)wParam == 0;
        drop_if_plain(s);
        break;
    }
    case EM_SETCUEBANNER: {
        const uint16_t *text = (const uint16_t *)lParam;
        uint16_t *copy = NULL;
        if (text != NULL) {
            size_t n = wide_length(text);
            copy = malloc((n + 1) * sizeof *copy);
            if (copy == NULL)
                break;
            memcpy(copy, text, (n + 1) * sizeof *copy);
        }
        struct state *s = state_of(w, 1);
        free(s->cue);
        s->cue = copy;
        s->cueWhenFocused = (uint32_t)wParam != 0;
        drop_if_plain(s);
        result = 1;
        break;
    }
    case EM_GETCUEBANNER: {
        uint16_t *buffer = (uint16_t *)wParam;
        size_t size = (size_t)(uint32_t)lParam;
        struct state *s = state_of(w, 0);
        if (buffer == NULL || size == 0 || s == NULL || s->cue == NULL)
            break;
        size_t n = wide_length(s->cue);
        if (n >= size)
            n = size - 1;
        memcpy(buffer, s->cue, n * sizeof *buffer);
        buffer[n] = 0;
        result = 1;
        break;
    }
    }
    pthread_mutex_unlock(&stateLock);
    errno = 0;
    return result;
}

EXPORT intptr_t SendMessageW(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    return SendMessage(hwnd, message, wParam, lParam);
}

/* ---- window rectangles and images ---- */

/* The window's rectangle in root coordinates, border included; connection locked. */
static int window_rect(Display *d, Window w, RECT *rect, XWindowAttributes *a)
{
    Window child;
    int x, y;
    if (!XGetWindowAttributes(d, w, a) || !XTranslateCoordinates(d, w, a->root, 0, 0, &x, &y, &child))
        return 0;
    int b = a->border_width;
    *rect = (RECT){ x - b, y - b, x + a->width + b, y + a->height + b };
    return 1;
}

EXPORT int GetWindowRect(void *hwnd, RECT *rect)
{
    if (rect == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    Display *d = begin();
    if (d == NULL)
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    XWindowAttributes a;
    RECT r;
    int ok = window_rect(d, window_of(hwnd), &r, &a);
    if (end() || !ok)
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    *rect = r;
    errno = 0;
    return 1;
}

static int channel(unsigned long pixel, unsigned long mask)
{
    if (mask == 0)
        return 0;
    int shift = __builtin_ctzl(mask), bits = __builtin_popcountl(mask);
    unsigned long v = (pixel & mask) >> shift;
    return bits >= 8 ? (int)(v >> (bits - 8)) : (int)(v * 255 / ((1ul << bits) - 1));
}

/* Copies an XImage into 0xAARRGGBB pixels at x, y of a width-wide buffer. */
static void copy_image(XImage *image, uint32_t *pixels, int width, int x, int y)
{
    for (int row = 0; row < image->height; row++)
        for (int col = 0; col < image->width; col++) {
            unsigned long p = XGetPixel(image, col, row);
            pixels[(size_t)(y + row) * width + x + col] = 0xFF000000u
                | (uint32_t)channel(p, image->red_mask) << 16
                | (uint32_t)channel(p, image->green_mask) << 8
                | (uint32_t)channel(p, image->blue_mask);
        }
}

/* The window's pixels, width × height; NULL (errno set) if they cannot be read. */
static uint32_t *window_pixels(Window w, int *width, int *height)
{
    Display *d = begin();
    if (d == NULL) {
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return NULL;
    }
    XWindowAttributes a;
    RECT r;
    if (!window_rect(d, w, &r, &a)) {
        end();
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return NULL;
    }
    if (a.visual->class != TrueColor && a.visual->class != DirectColor) {
        end();
        errno = ERROR_NOT_SUPPORTED;
        return NULL;
    }
    *width = a.width;
    *height = a.height;
    uint32_t *pixels = calloc((size_t)a.width * a.height, sizeof *pixels);
    if (pixels == NULL) {
        end();
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }

    /* the window itself (on a compositing server its own pixels even where covered) */
    XImage *image = a.map_state == IsViewable ? XGetImage(d, w, 0, 0, a.width, a.height, AllPlanes, ZPixmap) : NULL;
    XSync(d, False);
    if (image != NULL && !trapped) {
        copy_image(image, pixels, a.width, 0, 0);
    } else {
        /* else what the screen shows of it: the part of its rectangle on the root window */
        XWindowAttributes ra;
        XGetWindowAttributes(d, a.root, &ra);
        int bw = a.border_width;
        RECT inner = { r.left + bw, r.top + bw, r.right - bw, r.bottom - bw };
        RECT on = intersect(inner, (RECT){ 0, 0, ra.width, ra.height });
        trapped = 0;
        if (image != NULL)
            XDestroyImage(image);
        image = NULL;
        if (on.right > on.left && on.bottom > on.top)
            image = XGetImage(d, a.root, on.left, on.top, on.right - on.left, on.bottom - on.top, AllPlanes, ZPixmap);
        XSync(d, False);
        if (image != NULL && !trapped)
            copy_image(image, pixels, a.width, on.left - inner.left, on.top - inner.top);
    }
    if (image != NULL)
        XDestroyImage(image);
    end();
    return pixels;
}

/* libgdiplus, which Mono's System.Drawing has loaded */
static void *gdiplus(const char *name)
{
    static void *lib;
    if (lib == NULL)
        lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_NOLOAD);
    if (lib == NULL)
        lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (lib == NULL)
        lib = dlopen("libgdiplus.so", RTLD_NOW);
    return lib != NULL ? dlsym(lib, name) : NULL;
}

EXPORT int PrintWindow(void *hwnd, void *hdc, uint32_t flags)
{
    int (*releaseDC)(void *, void *) = (int (*)(void *, void *))gdiplus("GdipReleaseDC");
    int (*getDC)(void *, void **) = (int (*)(void *, void **))gdiplus("GdipGetDC");
    int (*fromScan0)(int, int, int, int, void *, void **) = (int (*)(int, int, int, int, void *, void **))gdiplus("GdipCreateBitmapFromScan0");
    int (*draw)(void *, void *, int, int, int, int) = (int (*)(void *, void *, int, int, int, int))gdiplus("GdipDrawImageRectI");
    int (*dispose)(void *) = (int (*)(void *))gdiplus("GdipDisposeImage");
    if (hdc == NULL)
        return fail(ERROR_DC_NOT_FOUND);
    if (releaseDC == NULL || getDC == NULL || fromScan0 == NULL || draw == NULL || dispose == NULL)
        return fail(ERROR_NOT_SUPPORTED);

    int width = 0, height = 0;
    uint32_t *pixels = window_pixels(window_of(hwnd), &width, &height);
    if (pixels == NULL)
        return 0;
    void *bitmap = NULL;
    int status = fromScan0(width, height, width * 4, 0x0026200A /* PixelFormat32bppARGB */, pixels, &bitmap);
    if (status == 0) {
        /* the HDC is the GpGraphics, busy while the caller holds it */
        int held = releaseDC(hdc, hdc) == 0;
        status = draw(hdc, bitmap, 0, 0, width, height);
        if (held) {
            void *again = NULL;
            getDC(hdc, &again);
        }
        dispose(bitmap);
    }
    free(pixels);
    return status == 0 ? (errno = 0, 1) : fail(ERROR_DC_NOT_FOUND);
}
