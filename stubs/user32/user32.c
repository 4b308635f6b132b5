/* user32.c - a stand-in for Windows' user32.dll on X11, for running the program under Mono
 * on Linux. Mono loads it as libuser32.so for [DllImport("user32.dll")] when its folder is on
 * LD_LIBRARY_PATH. It implements only ten functions: the nine src/Native.cs declares, and
 * VkKeyScanW for Mono. Keystrokes go out through XTest, hotkeys are passive key grabs on the
 * root window that a background thread turns into WM_HOTKEY messages posted to the Mono Windows
 * Forms window, and key states come from the X server.
 *
 * Build: gcc -shared -fPIC -O2 -o libuser32.so user32.c -lX11 -lXtst -lpthread
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <poll.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL; /* Mono marshals bool as a 4-byte Win32 BOOL */

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000
#define KEYEVENTF_EXTENDEDKEY 1
#define KEYEVENTF_KEYUP 2
#define KEYEVENTF_UNICODE 4
#define KEYEVENTF_SCANCODE 8

typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { KEYBDINPUT ki; char pad[32]; } u; } INPUT;

/* All Xlib calls on our own connection happen with mu held. */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Atom post_atom;
static int x_err;
static int (*old_handler)(Display *, XErrorEvent *);
static unsigned lock_masks[3]; /* Caps, Num Lock, Scroll Lock */

typedef struct { Window w; int id; unsigned vk, xmods; KeyCode kc; int norepeat; } HOTKEY;
static HOTKEY hk[64];
static int n_hk;
static char key_down[256];

/* Keycodes with no symbols, borrowed for characters the keymap lacks: what each one is
 * mapped to now, and when it was last used (ms). */
static KeyCode spare[16];
static KeySym spare_ks[16];
static long spare_ms[16];
static int n_spare;
static void release_spares(long age);

/* Virtual keys other than digits, letters and numpad digits; a second keysym is an
 * alternative (the other side for the generic modifiers, or a layout's other name). */
static const struct { unsigned vk; KeySym ks, ks2; } vks[] = {
    {0x08, XK_BackSpace, 0}, {0x09, XK_Tab, 0}, {0x0D, XK_Return, 0}, {0x1B, XK_Escape, 0},
    {0x20, XK_space, 0}, {0x2E, XK_Delete, 0}, {0x25, XK_Left, 0}, {0x26, XK_Up, 0},
    {0x27, XK_Right, 0}, {0x28, XK_Down, 0}, {0x14, XK_Caps_Lock, 0},
    {0x10, XK_Shift_L, XK_Shift_R}, {0x11, XK_Control_L, XK_Control_R}, {0x12, XK_Alt_L, XK_Alt_R},
    {0xA0, XK_Shift_L, 0}, {0xA1, XK_Shift_R, 0}, {0xA2, XK_Control_L, 0},
    {0xA3, XK_Control_R, 0}, {0xA4, XK_Alt_L, 0}, {0xA5, XK_Alt_R, XK_ISO_Level3_Shift},
    {0x5B, XK_Super_L, 0}, {0x5C, XK_Super_R, 0},
    {0xBA, XK_semicolon, 0}, {0xBB, XK_equal, 0}, {0xBC, XK_comma, 0}, {0xBD, XK_minus, 0},
    {0xBE, XK_period, 0}, {0xBF, XK_slash, 0}, {0xC0, XK_grave, 0}, {0xDB, XK_bracketleft, 0},
    {0xDC, XK_backslash, 0}, {0xDD, XK_bracketright, 0}, {0xDE, XK_apostrophe, 0},
};
#define N_VKS (int)(sizeof vks / sizeof vks[0])

/* PC scan codes that mean another key with the extended (E0) prefix, as evdev keycodes. */
static const struct { unsigned scan; KeyCode kc; } ext[] = {
    {0x1D, 105}, {0x38, 108}, {0x5B, 133}, {0x5C, 134}, {0x1C, 104}, {0x35, 106},
    {0x47, 110}, {0x48, 111}, {0x49, 112}, {0x4B, 113}, {0x4D, 114}, {0x4F, 115},
    {0x50, 116}, {0x51, 117}, {0x52, 118}, {0x53, 119},
};

static KeySym vk_keysym(unsigned vk, int alt)
{
    int i;
    if (vk >= 0x30 && vk <= 0x39) return alt ? 0 : XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return alt ? 0 : XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return alt ? 0 : XK_KP_0 + (vk - 0x60);
    for (i = 0; i < N_VKS; i++)
        if (vks[i].vk == vk) return alt ? vks[i].ks2 : vks[i].ks;
    return 0;
}

static unsigned keysym_vk(KeySym ks)
{
    int i;
    if (ks >= XK_0 && ks <= XK_9) return 0x30 + (ks - XK_0);
    if (ks >= XK_a && ks <= XK_z) return 0x41 + (ks - XK_a);
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (ks - XK_KP_0);
    for (i = 0; i < N_VKS; i++)
        if (vks[i].ks == ks && vks[i].vk > 0x12) return vks[i].vk;
    return 0;
}

static KeyCode vk_keycode(unsigned vk)
{
    KeySym ks = vk_keysym(vk, 0), ks2 = vk_keysym(vk, 1);
    KeyCode kc = ks ? XKeysymToKeycode(dpy, ks) : 0;
    if (!kc && ks2) kc = XKeysymToKeycode(dpy, ks2);
    return kc;
}

/* Finds the key that gives ks at shift level 0 or 1 of the first group; *level says which.
 * With need_vk, only a key that has a virtual key. */
static KeyCode find_key(KeySym ks, int *level, int need_vk)
{
    int kc, min, max, l;
    XDisplayKeycodes(dpy, &min, &max);
    for (l = 0; l < 2; l++)
        for (kc = min; kc <= max; kc++)
            if (XkbKeycodeToKeysym(dpy, kc, 0, l) == ks &&
                (!need_vk || keysym_vk(XkbKeycodeToKeysym(dpy, kc, 0, 0)))) { *level = l; return kc; }
    return 0;
}

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_err = e->error_code; return 0; }
    return old_handler ? old_handler(d, e) : 0;
}

static void post_hotkey(HOTKEY *h)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = h->w;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)h->w;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = h->id;
    ev.xclient.data.l[3] = (long)((h->vk << 16) | (h->xmods & ShiftMask ? MOD_SHIFT : 0) |
                                 (h->xmods & ControlMask ? MOD_CONTROL : 0) |
                                 (h->xmods & Mod1Mask ? MOD_ALT : 0) | (h->xmods & Mod4Mask ? MOD_WIN : 0));
    XSendEvent(dpy, h->w, False, NoEventMask, &ev);
    XFlush(dpy);
}

/* Reads the grabbed key events and posts WM_HOTKEY for the ones that match a registration. */
static pthread_t reader;
static int quitting;

static void *hotkey_thread(void *arg)
{
    struct pollfd p;
    XEvent ev;
    char keys[32];
    int i;
    (void)arg;
    p.fd = ConnectionNumber(dpy);
    p.events = POLLIN;
    for (;;) {
        poll(&p, 1, 100);
        pthread_mutex_lock(&mu);
        if (quitting) break;
        release_spares(1000);
        /* A released key is seen here: its KeyRelease goes to the focused window once the
         * keyboard is ungrabbed below. */
        XQueryKeymap(dpy, keys);
        for (i = 0; i < 256; i++)
            if (!(keys[i / 8] & (1 << (i % 8)))) key_down[i] = 0;
        while (XPending(dpy)) {
            XNextEvent(dpy, &ev);
            if (ev.type == MappingNotify) { XRefreshKeyboardMapping(&ev.xmapping); continue; }
            if (ev.type == KeyRelease) { key_down[ev.xkey.keycode] = 0; continue; }
            if (ev.type != KeyPress) continue;
            for (i = 0; i < n_hk; i++)
                if (hk[i].kc == ev.xkey.keycode &&
                    (ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) == hk[i].xmods) {
                    if (!(hk[i].norepeat && key_down[hk[i].kc])) post_hotkey(&hk[i]);
                    /* The grab would hold the keyboard until the key is released, and what
                     * the program types meanwhile would be lost. */
                    XUngrabKeyboard(dpy, ev.xkey.time);
                    break;
                }
            key_down[ev.xkey.keycode] = 1;
        }
        pthread_mutex_unlock(&mu);
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

/* Modifier mask of the modifier that holds keysym ks, or 0. */
static unsigned mod_mask_of(XModifierKeymap *m, KeySym ks)
{
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    int i;
    if (!kc) return 0;
    for (i = 0; i < 8 * m->max_keypermod; i++)
        if (m->modifiermap[i] == kc) return 1u << (i / m->max_keypermod);
    return 0;
}

/* Opens the connection on first use; called with mu held. */
static int open_display(void)
{
    XModifierKeymap *m;
    int kc, min, max, n, j, empty;
    KeySym *syms;
    if (dpy) return 1;
    dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    old_handler = XSetErrorHandler(on_error);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    XkbSetDetectableAutoRepeat(dpy, True, NULL);
    m = XGetModifierMapping(dpy);
    lock_masks[0] = LockMask;
    lock_masks[1] = mod_mask_of(m, XK_Num_Lock);
    lock_masks[2] = mod_mask_of(m, XK_Scroll_Lock);
    XFreeModifiermap(m);
    XDisplayKeycodes(dpy, &min, &max);
    syms = XGetKeyboardMapping(dpy, min, max - min + 1, &n);
    for (kc = max; kc >= min && n_spare < 16; kc--) {
        for (empty = 1, j = 0; j < n; j++)
            if (syms[(kc - min) * n + j] != NoSymbol) empty = 0;
        if (empty) spare[n_spare++] = kc;
    }
    XFree(syms);
    pthread_create(&reader, NULL, hotkey_thread, NULL);
    return 1;
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* A spare keycode mapped to ks. A client looks the mapping up only when it handles the key,
 * so a spare is not remapped until 100 ms after its last use. */
static KeyCode spare_key(KeySym ks)
{
    KeySym syms[2];
    long wait;
    int i, lru = 0;
    if (!n_spare) return 0;
    for (i = 0; i < n_spare; i++) {
        if (spare_ks[i] == ks) { spare_ms[i] = now_ms(); return spare[i]; }
        if (spare_ms[i] < spare_ms[lru]) lru = i;
    }
    wait = spare_ms[lru] + 100 - now_ms();
    if (spare_ks[lru] && wait > 0) { XSync(dpy, False); usleep(wait * 1000); }
    syms[0] = syms[1] = ks;
    XChangeKeyboardMapping(dpy, spare[lru], 2, syms, 1);
    XSync(dpy, False);
    spare_ks[lru] = ks;
    spare_ms[lru] = now_ms();
    return spare[lru];
}

/* Gives the spares back to the keymap age ms after their last use; called with mu held. */
static void release_spares(long age)
{
    KeySym none[2] = {NoSymbol, NoSymbol};
    int i;
    for (i = 0; i < n_spare; i++)
        if (spare_ks[i] && now_ms() - spare_ms[i] >= age) {
            XChangeKeyboardMapping(dpy, spare[i], 2, none, 1);
            XFlush(dpy);
            spare_ks[i] = 0;
        }
}

/* At exit, and when Mono unloads the library, the spares go back once the last keys sent
 * through them have had time to be handled, and the reader thread ends before its code is
 * unmapped. */
__attribute__((destructor)) static void unload(void)
{
    long last = 0;
    int i;
    if (!dpy) return;
    pthread_mutex_lock(&mu);
    for (i = 0; i < n_spare; i++)
        if (spare_ks[i] && spare_ms[i] > last) last = spare_ms[i];
    if (last && last + 200 > now_ms()) usleep((last + 200 - now_ms()) * 1000);
    release_spares(0);
    XSync(dpy, False);
    quitting = 1;
    pthread_mutex_unlock(&mu);
    pthread_join(reader, NULL);
}

/* A key may still be held from the hotkey that started the typing (Ctrl+Alt+0 before a value
 * with a 0): it is let go first, or the X server takes the new press for the one it has. */
static void fake(KeyCode kc, int down)
{
    char keys[32];
    if (!kc) return;
    if (down) {
        XQueryKeymap(dpy, keys);
        if (keys[kc / 8] & (1 << (kc % 8))) XTestFakeKeyEvent(dpy, kc, False, CurrentTime);
    }
    XTestFakeKeyEvent(dpy, kc, down, CurrentTime);
}

static unsigned high_surrogate;

static void send_unicode(unsigned c, int down)
{
    KeySym ks;
    KeyCode kc;
    int level = 0;
    if (c >= 0xD800 && c < 0xDC00) { if (down) high_surrogate = c; return; }
    if (c >= 0xDC00 && c < 0xE000) c = 0x10000 + ((high_surrogate - 0xD800) << 10) + (c - 0xDC00);
    if (c == '\r' || c == '\n') ks = XK_Return;
    else if (c == '\t') ks = XK_Tab;
    else if (c == '\b') ks = XK_BackSpace;
    else if ((c >= 0x20 && c < 0x7F) || (c >= 0xA0 && c <= 0xFF)) ks = c;
    else ks = 0x1000000 | c;
    kc = find_key(ks, &level, 0);
    if (!kc) { kc = spare_key(ks); level = 0; }
    if (level && down) fake(XKeysymToKeycode(dpy, XK_Shift_L), 1);
    fake(kc, down);
    if (level && !down) fake(XKeysymToKeycode(dpy, XK_Shift_L), 0);
}

unsigned SendInput(unsigned n, const unsigned char *inputs, int size)
{
    unsigned i, sent = 0;
    int j;
    pthread_mutex_lock(&mu);
    if (!open_display() || !inputs || size < (int)sizeof(INPUT)) { pthread_mutex_unlock(&mu); return 0; }
    for (i = 0; i < n; i++) {
        const INPUT *in = (const INPUT *)(inputs + (size_t)i * size);
        KEYBDINPUT k;
        KeyCode kc;
        int down;
        if (in->type != 1) continue;
        memcpy(&k, (const unsigned char *)in + offsetof(INPUT, u), sizeof k);
        down = !(k.flags & KEYEVENTF_KEYUP);
        if (k.flags & KEYEVENTF_UNICODE) send_unicode(k.scan, down);
        else {
            if (k.flags & KEYEVENTF_SCANCODE) {
                kc = k.scan + 8;
                if (k.flags & KEYEVENTF_EXTENDEDKEY)
                    for (j = 0; j < (int)(sizeof ext / sizeof ext[0]); j++)
                        if (ext[j].scan == k.scan) kc = ext[j].kc;
            } else
                kc = vk_keycode(k.vk);
            fake(kc, down);
        }
        sent++;
    }
    XSync(dpy, False);
    pthread_mutex_unlock(&mu);
    return sent;
}

/* Grabs (or ungrabs) kc with xmods under every combination of the lock modifiers. */
static void grab(KeyCode kc, unsigned xmods, int on)
{
    unsigned combo, extra;
    int b;
    for (combo = 0; combo < 8; combo++) {
        for (extra = 0, b = 0; b < 3; b++)
            if (combo & (1u << b)) { if (!lock_masks[b]) break; extra |= lock_masks[b]; }
        if (b < 3) continue;
        if (on) XGrabKey(dpy, kc, xmods | extra, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, kc, xmods | extra, DefaultRootWindow(dpy));
    }
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    unsigned xmods = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) |
                     (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    int (*prev)(Display *, XErrorEvent *);
    KeyCode kc;
    int i;
    pthread_mutex_lock(&mu);
    if (!open_display() || n_hk == 64 || !(kc = vk_keycode(vk))) goto fail;
    for (i = 0; i < n_hk; i++)
        if (hk[i].kc == kc && hk[i].xmods == xmods) goto fail; /* already registered here */
    prev = XSetErrorHandler(on_error); /* again, in case Windows Forms set its own since */
    if (prev != on_error) old_handler = prev;
    x_err = 0;
    grab(kc, xmods, 1);
    XSync(dpy, False);
    if (x_err) { grab(kc, xmods, 0); XSync(dpy, False); goto fail; } /* BadAccess: someone holds it */
    hk[n_hk].w = (Window)(uintptr_t)hwnd;
    hk[n_hk].id = id;
    hk[n_hk].vk = vk;
    hk[n_hk].xmods = xmods;
    hk[n_hk].kc = kc;
    hk[n_hk].norepeat = (mods & MOD_NOREPEAT) != 0;
    n_hk++;
    pthread_mutex_unlock(&mu);
    return 1;
fail:
    pthread_mutex_unlock(&mu);
    return 0;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    int i, found = 0;
    pthread_mutex_lock(&mu);
    for (i = 0; i < n_hk; i++)
        if (hk[i].w == (Window)(uintptr_t)hwnd && hk[i].id == id) {
            grab(hk[i].kc, hk[i].xmods, 0);
            hk[i--] = hk[--n_hk];
            found = 1;
        }
    if (found) XSync(dpy, False);
    pthread_mutex_unlock(&mu);
    return found;
}

static short key_state(int vk, int toggle)
{
    char keys[32];
    KeyCode kc;
    XkbStateRec st;
    short r = 0;
    int alt;
    pthread_mutex_lock(&mu);
    if (open_display()) {
        XQueryKeymap(dpy, keys);
        for (alt = 0; alt < 2; alt++) {
            KeySym ks = vk_keysym((unsigned)vk, alt);
            if (ks && (kc = XKeysymToKeycode(dpy, ks)) && (keys[kc / 8] & (1 << (kc % 8))))
                r = (short)0x8000;
        }
        if (toggle && vk == 0x14 && XkbGetState(dpy, XkbUseCoreKbd, &st) == Success &&
            (st.locked_mods & LockMask))
            r |= 1;
    }
    pthread_mutex_unlock(&mu);
    return r;
}

short GetAsyncKeyState(int vk) { return key_state(vk, 0); }
short GetKeyState(int vk) { return key_state(vk, 1); }

short VkKeyScan(uint16_t c)
{
    KeySym ks;
    KeyCode kc;
    unsigned vk;
    int level = 0;
    short r = -1;
    if (c == '\b') return 0x08;
    if (c == '\t') return 0x09;
    if (c == '\r') return 0x0D;
    if (c == 0x1B) return 0x1B;
    ks = (c >= 0x20 && c < 0x7F) || (c >= 0xA0 && c <= 0xFF) ? c : 0x1000000 | c;
    pthread_mutex_lock(&mu);
    if (open_display() && (kc = find_key(ks, &level, 1)) &&
        (vk = keysym_vk(XkbKeycodeToKeysym(dpy, kc, 0, 0))))
        r = (short)((level << 8) | vk);
    pthread_mutex_unlock(&mu);
    return r;
}

/* For CharSet.Unicode, Mono looks for the W name first. */
short VkKeyScanW(uint16_t c) { return VkKeyScan(c); }

unsigned MapVirtualKey(unsigned code, unsigned type)
{
    KeyCode kc = 0;
    if (type != 0) return 0; /* only MAPVK_VK_TO_VSC */
    pthread_mutex_lock(&mu);
    if (open_display()) kc = vk_keycode(code);
    pthread_mutex_unlock(&mu);
    return kc ? kc - 8u : 0;
}

BOOL SetProcessDPIAware(void) { return 1; }

BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}
