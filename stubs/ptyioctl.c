/* Stand-in for the modem lines of a serial port on a pty: Mono's SerialPort sets DTR and RTS with
   ioctls that a pty refuses ("Inappropriate ioctl for device"). Preloaded into mono, this makes
   TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a terminal device; every other ioctl goes
   through unchanged. Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result < 0 && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
