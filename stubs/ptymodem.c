/*
 * STAND-IN for the device side of a USB serial port, not part of the bridge: an LD_PRELOAD library
 * that lets Mono's System.IO.Ports.SerialPort open a pseudo-terminal (a socat pty pair) as if it
 * were a USB serial device.
 * - TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, which a pty refuses with ENOTTY, are answered as a
 *   line with no modem signals.
 * - A read that returns 0 bytes from a terminal that has hung up (isatty then fails with EIO) is
 *   turned into the EIO error of a port that is gone, as an unplugged USB serial device gives.
 * Every other call passes through unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argument) *(int *)argument = 0;
        errno = 0;
        return 0;
    }
    return result;
}

ssize_t read(int fd, void *buffer, size_t count)
{
    static ssize_t (*real_read)(int, void *, size_t);
    ssize_t result;
    int saved;

    if (!real_read) real_read = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    result = real_read(fd, buffer, count);
    if (result == 0 && count > 0) {
        saved = errno;
        if (!isatty(fd) && errno == EIO) return -1;
        errno = saved;
    }
    return result;
}
