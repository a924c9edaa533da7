/*
 * STAND-IN helper for the serial cable between the program and the Verifone terminal stand-in.
 * Mono's SerialPort reads and sets the modem lines (DTR, RTS, CTS, DSR, CD) with ioctl, and a
 * pseudo-terminal answers those calls with ENOTTY, so SerialPort.Open() throws on one.
 * Loaded with LD_PRELOAD, this library answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC for
 * pseudo-terminals as a connected cable would: the lines the program sets are kept per
 * descriptor, and the far end's CTS, DSR and CD are up. Every other call goes to the real ioctl.
 *
 *   gcc -shared -fPIC -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 4096

static int modem_lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...) = NULL;
	va_list ap;
	void *arg;
	int result;
	int *bits;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS || !isatty(fd))
		return result;

	bits = (int *)arg;
	switch (request) {
	case TIOCMGET:
		*bits = modem_lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		break;
	case TIOCMSET:
		modem_lines[fd] = *bits;
		break;
	case TIOCMBIS:
		modem_lines[fd] |= *bits;
		break;
	case TIOCMBIC:
		modem_lines[fd] &= ~*bits;
		break;
	default:
		errno = ENOTTY;
		return result;
	}
	return 0;
}
