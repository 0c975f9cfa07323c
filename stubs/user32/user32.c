/* Stand-in for user32.dll under Mono/X11 (Mono has no user32): GetParent and GetAncestor with their
 * Win32 meaning over Mono's X11 windows. A control's Handle is its X "client" window, whose X parent
 * is the control's "whole" window, whose X parent is the parent control's client window. */
#include <X11/Xlib.h>
#include <stdint.h>

#define GA_PARENT 1
#define GA_ROOT 2

static Display *dpy;

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) XSetErrorHandler(ignore_errors);
    return dpy;
}

/* X parent of w, 0 when w is unknown or its parent is the root window. */
static Window x_parent(Window w)
{
    Window root = 0, parent = 0, *kids = NULL;
    unsigned int n = 0;
    if (!w || !display() || !XQueryTree(dpy, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}

/* Mono puts WM_PROTOCOLS on every whole window; a window manager's frame and the root have none. */
static int is_whole(Window w)
{
    Atom *protocols = NULL;
    int count = 0;
    if (!w || !XGetWMProtocols(dpy, w, &protocols, &count)) return 0;
    if (protocols) XFree(protocols);
    return count > 0;
}

/* A top-level form: the window holding its whole window is not another control's client window. */
static int is_top(Window client)
{
    Window above = x_parent(x_parent(client));
    return !above || !is_whole(x_parent(above));
}

intptr_t GetParent(intptr_t hwnd)
{
    Window w = (Window)hwnd;
    if (!w || is_top(w)) return 0;
    return (intptr_t)x_parent(x_parent(w));
}

intptr_t GetAncestor(intptr_t hwnd, int flags)
{
    Window w = (Window)hwnd, p;
    if (!w || !display()) return 0;
    if (flags == GA_PARENT) return GetParent(hwnd);
    while ((p = (Window)GetParent((intptr_t)w)) != 0) w = p;
    return (intptr_t)w;
}
