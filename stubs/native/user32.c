/*
 * Stand-in for the Windows user32 calls TalneTix makes (SetProcessDPIAware, SetCursorPos,
 * mouse_event, keybd_event), built as libuser32.so, which Mono finds for "user32.dll". Input is
 * injected on the X display ($DISPLAY) with the XTEST extension; without a display SetCursorPos
 * returns 0 and the other calls do nothing.
 */
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

#define MOUSEEVENTF_LEFTDOWN 0x2
#define MOUSEEVENTF_LEFTUP 0x4
#define MOUSEEVENTF_RIGHTDOWN 0x8
#define MOUSEEVENTF_RIGHTUP 0x10
#define MOUSEEVENTF_MIDDLEDOWN 0x20
#define MOUSEEVENTF_MIDDLEUP 0x40
#define MOUSEEVENTF_WHEEL 0x800
#define KEYEVENTF_KEYUP 0x2

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;

/* Opens the display once; returns it locked, or NULL (unlocked) without a display. */
static Display *display(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) pthread_mutex_unlock(&lock);
    return dpy;
}

static void done(void)
{
    XFlush(dpy);
    pthread_mutex_unlock(&lock);
}

int SetProcessDPIAware(void) { return 1; }

int SetCursorPos(int x, int y)
{
    if (!display()) return 0;
    XTestFakeMotionEvent(dpy, -1, x, y, 0);
    done();
    return 1;
}

void mouse_event(uint32_t flags, int dx, int dy, int data, uintptr_t extra)
{
    static const struct { uint32_t flag; unsigned button; int press; } map[] = {
        { MOUSEEVENTF_LEFTDOWN, 1, 1 }, { MOUSEEVENTF_LEFTUP, 1, 0 },
        { MOUSEEVENTF_RIGHTDOWN, 3, 1 }, { MOUSEEVENTF_RIGHTUP, 3, 0 },
        { MOUSEEVENTF_MIDDLEDOWN, 2, 1 }, { MOUSEEVENTF_MIDDLEUP, 2, 0 },
    };
    (void)dx; (void)dy; (void)extra;
    if (!display()) return;
    for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++)
        if (flags & map[i].flag) XTestFakeButtonEvent(dpy, map[i].button, map[i].press, 0);
    if (flags & MOUSEEVENTF_WHEEL) {
        /* One X click of button 4 (up) or 5 (down) per 120 units (one notch). */
        unsigned button = data > 0 ? 4 : 5;
        for (int n = (data > 0 ? data : -data) / 120; n > 0; n--) {
            XTestFakeButtonEvent(dpy, button, 1, 0);
            XTestFakeButtonEvent(dpy, button, 0, 0);
        }
    }
    done();
}

/* Windows virtual-key code to X keysym; 0 for keys not mapped. */
static KeySym vk_to_keysym(unsigned vk)
{
    static const struct { unsigned char vk; KeySym sym; } map[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x14, XK_Caps_Lock },
        { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Page_Up }, { 0x22, XK_Page_Down },
        { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
        { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x2D, XK_Insert },
        { 0x2E, XK_Delete }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R }, { 0x5D, XK_Menu },
        { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add }, { 0x6D, XK_KP_Subtract },
        { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0x90, XK_Num_Lock },
        { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R }, { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R },
        { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R }, { 0xBA, XK_semicolon }, { 0xBB, XK_equal },
        { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period }, { 0xBF, XK_slash },
        { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash },
        { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
    };
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++)
        if (map[i].vk == vk) return map[i].sym;
    return 0;
}

void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    KeySym sym = vk_to_keysym(vk);
    if (!sym || !display()) return;
    KeyCode code = XKeysymToKeycode(dpy, sym);
    if (code) XTestFakeKeyEvent(dpy, code, !(flags & KEYEVENTF_KEYUP), 0);
    done();
}
