/* Stand-in for the parts of Windows' user32.dll that the program calls (built as libuser32.so):
 * a low-level keyboard hook fed by XInput2 raw key events on the X display, and global hotkeys
 * grabbed on the X root window that post WM_HOTKEY the way Mono's X11 driver posts messages. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef intptr_t (*HookProc)(int code, intptr_t message, intptr_t data);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } Kbd;

/* X key symbols and the Windows virtual-key codes they stand for; ext marks extended keys. */
static const struct { KeySym sym; int vk, ext; } keys[] = {
    {XK_Escape, 0x1B}, {XK_Tab, 0x09}, {XK_ISO_Left_Tab, 0x09}, {XK_space, 0x20}, {XK_Return, 0x0D},
    {XK_KP_Enter, 0x0D, 1}, {XK_BackSpace, 0x08}, {XK_Caps_Lock, 0x14}, {XK_Shift_L, 0xA0},
    {XK_Shift_R, 0xA1}, {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3, 1}, {XK_Alt_L, 0xA4},
    {XK_Meta_L, 0xA4}, {XK_Alt_R, 0xA5, 1}, {XK_ISO_Level3_Shift, 0xA5, 1}, {XK_Super_L, 0x5B, 1},
    {XK_Super_R, 0x5C, 1}, {XK_Menu, 0x5D, 1}, {XK_Insert, 0x2D, 1}, {XK_Delete, 0x2E, 1},
    {XK_Home, 0x24, 1}, {XK_End, 0x23, 1}, {XK_Prior, 0x21, 1}, {XK_Next, 0x22, 1},
    {XK_Left, 0x25, 1}, {XK_Up, 0x26, 1}, {XK_Right, 0x27, 1}, {XK_Down, 0x28, 1},
    {XK_Num_Lock, 0x90, 1}, {XK_KP_Divide, 0x6F, 1}, {XK_KP_Multiply, 0x6A}, {XK_KP_Subtract, 0x6D},
    {XK_KP_Add, 0x6B}, {XK_KP_Decimal, 0x6E}, {XK_KP_Insert, 0x2D}, {XK_KP_Delete, 0x2E},
    {XK_KP_Home, 0x24}, {XK_KP_End, 0x23}, {XK_KP_Prior, 0x21}, {XK_KP_Next, 0x22},
    {XK_KP_Left, 0x25}, {XK_KP_Up, 0x26}, {XK_KP_Right, 0x27}, {XK_KP_Down, 0x28}, {XK_KP_Begin, 0x0C},
    {XK_semicolon, 0xBA}, {XK_equal, 0xBB}, {XK_comma, 0xBC}, {XK_minus, 0xBD}, {XK_period, 0xBE},
    {XK_slash, 0xBF}, {XK_grave, 0xC0}, {XK_bracketleft, 0xDB}, {XK_backslash, 0xDC},
    {XK_bracketright, 0xDD}, {XK_apostrophe, 0xDE}, {XK_Print, 0x2C, 1}, {XK_Scroll_Lock, 0x91},
    {XK_Pause, 0x13},
};

static int vk_of(KeySym s, int *ext)
{
    *ext = 0;
    if (s >= XK_a && s <= XK_z) return 'A' + (int)(s - XK_a);
    if ((s >= XK_A && s <= XK_Z) || (s >= XK_0 && s <= XK_9)) return (int)s;
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (int)(s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (int)(s - XK_KP_0);
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        if (keys[i].sym == s) { *ext = keys[i].ext; return keys[i].vk; }
    return 0;
}

static KeySym sym_of(int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return (KeySym)vk;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        if (keys[i].vk == vk) return keys[i].sym;
    return NoSymbol;
}

/* One X connection and thread for each hook or hotkey; stop ends the thread, which then closes
 * the connection (releasing any grab). */
typedef struct Worker {
    Display *dpy;
    pthread_t thread;
    volatile int stop;
    HookProc proc;
    Window hwnd;
    int id, keycode;
    long lparam;
    struct Worker *next;
} Worker;

static Worker *hotkeys;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int next_event(Worker *w, XEvent *ev)
{
    struct pollfd p = {ConnectionNumber(w->dpy), POLLIN, 0};
    while (!w->stop) {
        if (XPending(w->dpy)) { XNextEvent(w->dpy, ev); return 1; }
        poll(&p, 1, 50);
    }
    return 0;
}

static void stop_worker(Worker *w)
{
    w->stop = 1;
    pthread_join(w->thread, NULL);
    XCloseDisplay(w->dpy);
    free(w);
}

static void *hook_thread(void *arg)
{
    Worker *w = arg;
    int alt = 0;
    unsigned int numlock = XkbKeysymToModifiers(w->dpy, XK_Num_Lock);
    XEvent ev;
    while (next_event(w, &ev)) {
        if (ev.type != GenericEvent || !XGetEventData(w->dpy, &ev.xcookie)) continue;
        XIRawEvent *raw = ev.xcookie.data;
        KeySym s = XkbKeycodeToKeysym(w->dpy, raw->detail, 0, 0);
        if (s == XK_Alt_L || s == XK_Alt_R || s == XK_Meta_L) alt = ev.xcookie.evtype == XI_RawKeyPress;
        if (ev.xcookie.evtype == XI_RawKeyPress) {
            XkbStateRec state;
            KeySym shifted = XkbKeycodeToKeysym(w->dpy, raw->detail, 0, 1);
            /* With Num Lock on, the keypad gives digits, as on Windows. */
            if (XkbGetState(w->dpy, XkbUseCoreKbd, &state) == Success && (state.locked_mods & numlock)
                && ((shifted >= XK_KP_0 && shifted <= XK_KP_9) || shifted == XK_KP_Decimal))
                s = shifted;
            int ext;
            Kbd k = {(uint32_t)vk_of(s, &ext), (uint32_t)raw->detail - 8, (uint32_t)ext, (uint32_t)raw->time, 0};
            w->proc(0, alt ? 0x0104 : 0x0100, (intptr_t)&k);
        }
        XFreeEventData(w->dpy, &ev.xcookie);
    }
    return NULL;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, unsigned int thread)
{
    int opcode, event, error, major = 2, minor = 1;
    Worker *w = calloc(1, sizeof *w);
    if (id != 13 || !(w->dpy = XOpenDisplay(NULL))) { free(w); return NULL; }
    if (!XQueryExtension(w->dpy, "XInputExtension", &opcode, &event, &error)
        || XIQueryVersion(w->dpy, &major, &minor) != Success) {
        XCloseDisplay(w->dpy); free(w); return NULL;
    }
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = {0};
    XIEventMask mask = {XIAllMasterDevices, sizeof bits, bits};
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(w->dpy, DefaultRootWindow(w->dpy), &mask, 1);
    XSync(w->dpy, False);
    w->proc = proc;
    pthread_create(&w->thread, NULL, hook_thread, w);
    return w;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t message, intptr_t data) { return 0; }

int UnhookWindowsHookEx(void *hook)
{
    if (hook) stop_worker(hook);
    return hook != NULL;
}

static void *hotkey_thread(void *arg)
{
    Worker *w = arg;
    Atom post = XInternAtom(w->dpy, "_SWF_PostMessageAtom", False);
    XEvent ev;
    while (next_event(w, &ev)) {
        if (ev.type != KeyPress || ev.xkey.keycode != (unsigned)w->keycode) continue;
        XEvent msg = {0};
        msg.xclient.type = ClientMessage;
        msg.xclient.window = w->hwnd;
        msg.xclient.message_type = post;
        msg.xclient.format = 32;
        msg.xclient.data.l[0] = (long)w->hwnd;
        msg.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
        msg.xclient.data.l[2] = w->id;
        msg.xclient.data.l[3] = w->lparam;
        XSendEvent(w->dpy, w->hwnd, False, NoEventMask, &msg);
        XFlush(w->dpy);
    }
    return NULL;
}

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    KeySym s = sym_of((int)vk);
    Worker *w = calloc(1, sizeof *w);
    if (s == NoSymbol || !(w->dpy = XOpenDisplay(NULL))) { free(w); return 0; }
    w->hwnd = (Window)hwnd;
    w->id = id;
    w->keycode = XKeysymToKeycode(w->dpy, s);
    w->lparam = (long)((modifiers & 0xF) | (vk << 16)); /* as WM_HOTKEY's: modifiers, then the key */
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN as X modifier masks. */
    unsigned int x = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0)
        | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
    unsigned int locks[] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask};
    for (int i = 0; i < 4; i++)
        XGrabKey(w->dpy, w->keycode, x | locks[i], DefaultRootWindow(w->dpy), False, GrabModeAsync, GrabModeAsync);
    XSync(w->dpy, False);
    pthread_mutex_lock(&lock);
    w->next = hotkeys;
    hotkeys = w;
    pthread_mutex_unlock(&lock);
    pthread_create(&w->thread, NULL, hotkey_thread, w);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    Worker *found = NULL;
    pthread_mutex_lock(&lock);
    for (Worker **p = &hotkeys; *p; p = &(*p)->next)
        if ((*p)->hwnd == (Window)hwnd && (*p)->id == id) { found = *p; *p = found->next; break; }
    pthread_mutex_unlock(&lock);
    if (found) stop_worker(found);
    return found != NULL;
}
