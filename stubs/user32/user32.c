/* Stand-in for Windows' user32.dll, built as libuser32.so into the program's folder, where Mono
 * finds it for [DllImport("user32.dll")]. It answers from the X server's top-level windows: a
 * window's class is the class part of WM_CLASS, its text is WM_NAME, its process is _NET_WM_PID. */
#include <stdint.h>
#include <string.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int (*EnumWindowsProc)(intptr_t hwnd, int lParam);

/* A window may vanish between two calls; Xlib's default handler would end the process. */
static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

static Display *display_get(void)
{
    static Display *display;
    if (!display) {
        XSetErrorHandler(ignore_error);
        display = XOpenDisplay(NULL);
    }
    return display;
}

static int copy_text(const char *text, char *buffer, int max_count)
{
    if (!text || max_count <= 0) {
        return 0;
    }
    strncpy(buffer, text, max_count - 1);
    buffer[max_count - 1] = '\0';
    return strlen(buffer);
}

int EnumWindows(EnumWindowsProc callback, int lParam)
{
    Display *display = display_get();
    Window root, parent, *children;
    unsigned int count;
    if (!display || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) {
        return 0;
    }
    for (unsigned int i = 0; i < count; i++) {
        if (!callback(children[i], lParam)) {
            break;
        }
    }
    if (children) {
        XFree(children);
    }
    return 1;
}

int GetClassName(intptr_t hwnd, char *buffer, int max_count)
{
    Display *display = display_get();
    XClassHint hint = { NULL, NULL };
    buffer[0] = '\0';
    if (!display || !XGetClassHint(display, hwnd, &hint)) {
        return 0;
    }
    int length = copy_text(hint.res_class, buffer, max_count);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return length;
}

int GetWindowText(intptr_t hwnd, char *buffer, int max_count)
{
    Display *display = display_get();
    char *name = NULL;
    buffer[0] = '\0';
    if (!display || !XFetchName(display, hwnd, &name)) {
        return 0;
    }
    int length = copy_text(name, buffer, max_count);
    XFree(name);
    return length;
}

int GetWindowThreadProcessId(intptr_t hwnd, intptr_t *process_id)
{
    Display *display = display_get();
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    *process_id = 0;
    if (display && XGetWindowProperty(display, hwnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                                      XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data) {
        if (count == 1) {
            *process_id = *(unsigned long *)data;
        }
        XFree(data);
    }
    return 0;
}
