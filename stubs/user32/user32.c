/* Stand-in for Windows' user32.dll, for ProcessBlocker on Linux. It exports only the two
   window look-ups that Module1 calls and answers them from the X server that $DISPLAY names,
   through libX11: the top-level windows are the root window's children, and a window's class
   is the res_class of its WM_CLASS. The program passes no title but null, which matches any
   window. No display, or no match: 0. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>

/* A window that closes during a look-up must not end the program through Xlib's default
   handler. */
static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

void *FindWindowEx(void *parent, void *after, const char *class_name, const char *title)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    XSetErrorHandler(ignore_error);
    Window root, up, *children = NULL, found = 0;
    unsigned int count = 0;
    XQueryTree(display, parent ? (Window)parent : DefaultRootWindow(display), &root, &up, &children, &count);
    int searching = after == 0;
    for (unsigned int i = 0; i < count && !found; i++) {
        XClassHint hint;
        if (searching && XGetClassHint(display, children[i], &hint)) {
            if (hint.res_class && strcmp(hint.res_class, class_name) == 0)
                found = children[i];
            XFree(hint.res_name);
            XFree(hint.res_class);
        }
        if (children[i] == (Window)after)
            searching = 1;
    }
    if (children)
        XFree(children);
    XCloseDisplay(display);
    return (void *)found;
}

void *FindWindow(const char *class_name, const char *title)
{
    return FindWindowEx(0, 0, class_name, title);
}
