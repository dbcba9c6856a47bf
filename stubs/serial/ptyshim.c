/* Stands in for a real serial port's modem lines (DTR, RTS, CTS, DSR, CD) on a pty.
   A pty has none, so Mono's SerialPort.Open fails on the TIOCMGET/TIOCMSET ioctls it uses to
   set DTR and RTS. Preloaded (LD_PRELOAD=ptyshim.so), this keeps the line state in memory and
   answers those ioctls; every other ioctl goes to the C library.
   Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    int *v = arg;
    switch (request) {
    case TIOCMGET: *v = lines; return 0;
    case TIOCMSET: lines = *v; return 0;
    case TIOCMBIS: lines |= *v; return 0;
    case TIOCMBIC: lines &= ~*v; return 0;
    }
    static int (*real)(int, unsigned long, ...);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real(fd, request, arg);
}
