/*
 * Stand-in help for Mono's SerialPort on a pseudo-terminal, not part of the program: loaded with
 * LD_PRELOAD, it lets the modem-line ioctls (TIOCMGET, TIOCMBIS, TIOCMBIC) succeed where the real
 * call fails with ENOTTY, as it does on a pty, so the port opens like a real serial line.
 * Build: gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
