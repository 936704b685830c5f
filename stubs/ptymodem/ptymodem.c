/* Stand-in for a serial port's modem lines (LD_PRELOAD library). A pseudo-terminal has no modem
   lines, so Mono's SerialPort.Open fails on one ("Inappropriate ioctl for device") when it sets
   RTS and DTR. This lets TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pty (TIOCMGET
   reads no line set) and hands every other ioctl on unchanged.
   Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
                                          || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
