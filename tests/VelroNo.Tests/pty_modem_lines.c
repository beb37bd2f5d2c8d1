/* Test aid for the serial link: a socat pty pair stands in for the analyzer's cable, but a Linux
 * pty has no modem lines, so setting DTR and RTS (as LisSerialClient does before reading) fails
 * with ENOTTY. Preloaded into the test host, this lets those modem-line requests succeed on a pty,
 * as on a real port, and passes every other ioctl through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    static int (*real_ioctl)(int, unsigned long, void *);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
