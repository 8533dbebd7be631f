/* Stand-in for an Allplan program, built as Allplan_2020 into the stand-in Allplan folder: it
 * shows a main window of class ALLPLOT_MainFrameClass, titled "Allplan 2020" or by its first
 * argument, until it is ended. */
#include <unistd.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

int main(int argc, char **argv)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) {
        return 1;
    }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 640, 480, 0, 0, 0xffffff);
    XClassHint hint = { "Allplan", "ALLPLOT_MainFrameClass" };
    XSetClassHint(display, window, &hint);
    XStoreName(display, window, argc > 1 ? argv[1] : "Allplan 2020");
    long pid = getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&pid, 1);
    XMapWindow(display, window);
    for (XEvent event;;) {
        XNextEvent(display, &event);
    }
}
