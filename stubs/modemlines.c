/*
 * Stand-in for the modem lines of a serial port, for a pseudo-terminal (pty),
 * which has none. Loaded with LD_PRELOAD into the process that opens the port:
 *   gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
 * When a pty refuses TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC (ENOTTY), the
 * lines are kept in the pty's window size, where the device stand-in at the
 * other end reaches them: ws_ypixel holds DTR and RTS as the port sets them,
 * ws_xpixel holds RI as the device sets it. Each change of DTR or RTS is also
 * written to the port as one byte, the new DTR|RTS bits.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);

    if (realIoctl == NULL)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = realIoctl(fd, request, bits);
    if (result == 0 || errno != ENOTTY ||
        (request != TIOCMGET && request != TIOCMSET &&
         request != TIOCMBIS && request != TIOCMBIC))
        return result;

    struct winsize size;
    if (realIoctl(fd, TIOCGWINSZ, &size) != 0)
    {
        errno = ENOTTY;
        return result;
    }

    int lines = size.ws_ypixel & (TIOCM_DTR | TIOCM_RTS);
    if (request == TIOCMGET)
    {
        *bits = lines | (size.ws_xpixel & TIOCM_RI);
        return 0;
    }

    int changed;
    if (request == TIOCMSET)
        changed = *bits;
    else if (request == TIOCMBIS)
        changed = lines | *bits;
    else
        changed = lines & ~*bits;
    changed &= TIOCM_DTR | TIOCM_RTS;

    if (changed != lines)
    {
        unsigned char change = (unsigned char)changed;
        size.ws_ypixel = changed;
        realIoctl(fd, TIOCSWINSZ, &size);
        write(fd, &change, 1);
    }
    return 0;
}
