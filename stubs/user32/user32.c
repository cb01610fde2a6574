/* Stand-in for Windows' user32.dll: the device notification calls HardwareNotification makes.
   While a window is registered and the environment variable DEVICES_STANDIN names a file, the lines
   appended to that file after the registration are read about every 250 ms. Each line "port <name>"
   (a serial port the Bluetooth driver created) sends WM_DEVICECHANGE with DBT_DEVICEARRIVAL to every
   top-level window, as Windows does for a port: the registered window may be gone by then, since
   setting a property such as ShowInTaskbar gives a form a new window. Mono's Windows Forms on X11
   takes a window message as an X ClientMessage of type _SWF_PostMessageAtom, sent to the X window
   whose id is the window handle; a top-level window's handle is the window inside its outer window,
   a child of the root window. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define WM_DEVICECHANGE 0x219
#define DBT_DEVICEARRIVAL 0x8000

struct registration
{
    char *path;
    long position;
    volatile int registered;
    pthread_t reader;
};

static void send_arrival(Display *display, Atom post_message, Window window)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = post_message;
    event.xclient.format = 32;
    event.xclient.data.l[0] = window;
    event.xclient.data.l[1] = WM_DEVICECHANGE;
    event.xclient.data.l[2] = DBT_DEVICEARRIVAL;
    event.xclient.data.l[3] = 0;
    XSendEvent(display, window, False, NoEventMask, &event);
}

static void broadcast_arrival(Display *display, Atom post_message)
{
    Window root, parent, *outer, *inner;
    unsigned int outers, inners, i, j;

    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &outer, &outers) == 0)
        return;
    for (i = 0; i < outers; i++)
    {
        if (XQueryTree(display, outer[i], &root, &parent, &inner, &inners) == 0)
            continue;
        for (j = 0; j < inners; j++)
            send_arrival(display, post_message, inner[j]);
        if (inner != NULL)
            XFree(inner);
    }
    if (outer != NULL)
        XFree(outer);
    XFlush(display);
}

/* Only whole lines are read; a line still being written waits for its end of line. */
static void *read_devices(void *argument)
{
    struct registration *registration = argument;
    Display *display = XOpenDisplay(NULL);
    Atom post_message = display != NULL ? XInternAtom(display, "_SWF_PostMessageAtom", False) : None;
    char *line = NULL;
    size_t size = 0;
    ssize_t length;

    while (registration->registered)
    {
        FILE *file = fopen(registration->path, "r");
        if (file != NULL)
        {
            fseek(file, registration->position, SEEK_SET);
            while ((length = getline(&line, &size, file)) > 0 && line[length - 1] == '\n')
            {
                registration->position += length;
                if (display != NULL && strncmp(line, "port ", 5) == 0)
                    broadcast_arrival(display, post_message);
            }
            fclose(file);
        }
        usleep(250000);
    }

    free(line);
    if (display != NULL)
        XCloseDisplay(display);
    return NULL;
}

void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
    struct registration *registration = calloc(1, sizeof *registration);
    const char *path = getenv("DEVICES_STANDIN");
    struct stat status;

    if (path != NULL && *path != '\0')
    {
        registration->path = strdup(path);
        if (stat(path, &status) == 0)
            registration->position = status.st_size;
        registration->registered = 1;
        pthread_create(&registration->reader, NULL, read_devices, registration);
    }
    return registration;
}

int UnregisterDeviceNotification(void *handle)
{
    struct registration *registration = handle;
    if (registration->registered)
    {
        registration->registered = 0;
        pthread_join(registration->reader, NULL);
    }
    free(registration->path);
    free(registration);
    return 1;
}
