/*
 * Stand-in for the Win32 communications calls of kernel32.dll that CommAPI declares, over a
 * Linux tty (termios and ioctl), built to libkernel32.so and mapped in by
 * Garvevex.SerialComm.dll.config. A failing call returns FALSE (or INVALID_HANDLE_VALUE) and
 * leaves a Win32 error code in errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WORD;

#define MAXDWORD 0xFFFFFFFFu
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87

typedef struct {
  DWORD DCBlength, BaudRate, flags;
  WORD wReserved, XonLim, XoffLim;
  uint8_t ByteSize, Parity, StopBits;
  char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
  WORD wReserved1;
} DCB;

typedef struct {
  DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
  DWORD WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
  DWORD flags, cbInQue, cbOutQue;
} COMSTAT;

#define MAX_HANDLES 1024
static COMMTIMEOUTS timeouts[MAX_HANDLES];

/* Leaves the Win32 code for the current errno in errno and returns FALSE. */
static BOOL fail(void) {
  switch (errno) {
  case ENOENT: case ENXIO: errno = ERROR_FILE_NOT_FOUND; break;
  case ENOTDIR: errno = ERROR_PATH_NOT_FOUND; break;
  case EACCES: case EPERM: case EBUSY: case EWOULDBLOCK: errno = ERROR_ACCESS_DENIED; break;
  case EBADF: errno = ERROR_INVALID_HANDLE; break;
  case ENOTTY: errno = ERROR_NOT_SUPPORTED; break;
  case EINVAL: errno = ERROR_INVALID_PARAMETER; break;
  default: errno = ERROR_GEN_FAILURE; break;
  }
  return 0;
}

static int handle(intptr_t h) {
  if (h < 0 || h >= MAX_HANDLES) {
    errno = EBADF;
    return -1;
  }
  return (int) h;
}

static long long now_ms(void) {
  struct timespec ts;
  clock_gettime(CLOCK_MONOTONIC, &ts);
  return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Opens an existing device for reading and writing, raw; a second open of it is refused. */
intptr_t CreateFileA(const char *name, DWORD access, DWORD share, void *security,
                     DWORD creation, DWORD flags, void *templ) {
  struct termios tio;
  int fd = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK);
  if (fd < 0) {
    fail();
    return -1;
  }
  if (fd >= MAX_HANDLES || (share == 0 && flock(fd, LOCK_EX | LOCK_NB) != 0)) {
    int err = fd >= MAX_HANDLES ? EMFILE : errno;
    close(fd);
    errno = err;
    fail();
    return -1;
  }
  if (tcgetattr(fd, &tio) == 0) {
    cfmakeraw(&tio);
    tio.c_cflag |= CLOCAL | CREAD;
    tcsetattr(fd, TCSANOW, &tio);
  }
  memset(&timeouts[fd], 0, sizeof timeouts[fd]);
  return fd;
}

/* The kernel's tty buffers have a fixed size. */
BOOL SetupComm(intptr_t h, DWORD in_queue, DWORD out_queue) {
  return handle(h) < 0 ? fail() : 1;
}

/* Raises or drops a modem line; fails where the device has no such line. */
static int set_line(int fd, int line, int on) {
  return ioctl(fd, on ? TIOCMBIS : TIOCMBIC, &line);
}

static speed_t speed_of(DWORD rate) {
  switch (rate) {
  case 110: return B110;
  case 300: return B300;
  case 600: return B600;
  case 1200: return B1200;
  case 2400: return B2400;
  case 4800: return B4800;
  case 9600: return B9600;
  case 19200: return B19200;
  case 38400: return B38400;
  case 57600: return B57600;
  case 115200: return B115200;
  case 230400: return B230400;
  default: return 0;
  }
}

BOOL SetCommState(intptr_t h, const DCB *dcb) {
  struct termios tio;
  int fd = handle(h);
  speed_t speed = speed_of(dcb->BaudRate);
  DWORD dtr = (dcb->flags >> 4) & 3, rts = (dcb->flags >> 12) & 3;

  if (fd < 0 || tcgetattr(fd, &tio) != 0)
    return fail();
  if (speed == 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2) {
    errno = EINVAL;
    return fail();
  }
  cfmakeraw(&tio);
  cfsetispeed(&tio, speed);
  cfsetospeed(&tio, speed);
  tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
  tio.c_cflag |= CLOCAL | CREAD;
  tio.c_cflag |= dcb->ByteSize == 5 ? CS5 : dcb->ByteSize == 6 ? CS6 : dcb->ByteSize == 7 ? CS7 : CS8;
  if (dcb->Parity != 0)
    tio.c_cflag |= PARENB;
  if (dcb->Parity == 1 || dcb->Parity == 3)
    tio.c_cflag |= PARODD;
  if (dcb->Parity >= 3)
    tio.c_cflag |= CMSPAR;
  if (dcb->flags & 2)  /* fParity */
    tio.c_iflag |= INPCK;
  if (dcb->StopBits != 0)
    tio.c_cflag |= CSTOPB;
  if ((dcb->flags & 4) || rts == 2)  /* fOutxCtsFlow, RTS handshake */
    tio.c_cflag |= CRTSCTS;
  if (dcb->flags & 0x100)  /* fOutX */
    tio.c_iflag |= IXON;
  if (dcb->flags & 0x200)  /* fInX */
    tio.c_iflag |= IXOFF;
  tio.c_cc[VSTART] = dcb->XonChar;
  tio.c_cc[VSTOP] = dcb->XoffChar;
  if (tcsetattr(fd, TCSANOW, &tio) != 0)
    return fail();

  /* DTR and RTS follow their control modes where the device has the lines. */
  set_line(fd, TIOCM_DTR, dtr == 1 || dtr == 2);
  set_line(fd, TIOCM_RTS, rts != 0);
  return 1;
}

BOOL SetCommTimeouts(intptr_t h, const COMMTIMEOUTS *cto) {
  int fd = handle(h);
  if (fd < 0)
    return fail();
  timeouts[fd] = *cto;
  return 1;
}

/*
 * Reads with COMMTIMEOUTS' meaning: the total timeout (multiplier times the count plus the
 * constant) runs from the call, the interval timeout between bytes once one has come, and all
 * zero waits for the whole count. A MAXDWORD interval returns as soon as bytes are in: at once
 * with zero totals, or within the constant when the multiplier is MAXDWORD too.
 */
BOOL ReadFile(intptr_t h, void *buffer, DWORD count, DWORD *nread, void *overlapped) {
  int fd = handle(h), any;
  COMMTIMEOUTS t;
  long long start = now_ms(), last = start, total;
  DWORD got = 0;

  *nread = 0;
  if (fd < 0)
    return fail();
  t = timeouts[fd];
  any = t.ReadIntervalTimeout == MAXDWORD;
  if (any && t.ReadTotalTimeoutMultiplier == MAXDWORD)
    total = t.ReadTotalTimeoutConstant;
  else
    total = (long long) t.ReadTotalTimeoutMultiplier * count + t.ReadTotalTimeoutConstant;

  while (got < count) {
    long long wait = -1, left;
    struct pollfd p = { fd, POLLIN, 0 };
    ssize_t n;
    int r;

    if (total > 0 || any) {
      left = start + total - now_ms();
      wait = left < 0 ? 0 : left;
    }
    if (got > 0 && !any && t.ReadIntervalTimeout > 0) {
      left = last + t.ReadIntervalTimeout - now_ms();
      if (left < 0)
        left = 0;
      if (wait < 0 || left < wait)
        wait = left;
    }
    r = poll(&p, 1, wait > INT_MAX ? INT_MAX : (int) wait);
    if (r < 0 && errno == EINTR)
      continue;
    if (r <= 0)
      break;
    n = read(fd, (char *) buffer + got, count - got);
    if (n < 0 && (errno == EAGAIN || errno == EINTR))
      continue;
    if (n <= 0) {
      if (got == 0)
        return fail();
      break;
    }
    got += n;
    last = now_ms();
    if (any)
      break;
  }
  *nread = got;
  return 1;
}

/* Writes within the total write timeout (multiplier times the count plus the constant; 0, none). */
BOOL WriteFile(intptr_t h, const void *buffer, DWORD count, DWORD *written, void *overlapped) {
  int fd = handle(h);
  long long start = now_ms(), total;
  DWORD put = 0;

  *written = 0;
  if (fd < 0)
    return fail();
  total = (long long) timeouts[fd].WriteTotalTimeoutMultiplier * count + timeouts[fd].WriteTotalTimeoutConstant;
  while (put < count) {
    long long left = start + total - now_ms();
    struct pollfd p = { fd, POLLOUT, 0 };
    ssize_t n;
    int r;

    r = poll(&p, 1, total > 0 ? (int) (left < 0 ? 0 : left > INT_MAX ? INT_MAX : left) : -1);
    if (r < 0 && errno == EINTR)
      continue;
    if (r <= 0)
      break;
    n = write(fd, (const char *) buffer + put, count - put);
    if (n < 0 && (errno == EAGAIN || errno == EINTR))
      continue;
    if (n < 0) {
      *written = put;
      return fail();
    }
    put += n;
  }
  *written = put;
  return 1;
}

BOOL ClearCommError(intptr_t h, DWORD *errors, COMSTAT *stat) {
  int fd = handle(h), in = 0, out = 0;
  if (fd < 0 || ioctl(fd, FIONREAD, &in) != 0)
    return fail();
  ioctl(fd, TIOCOUTQ, &out);
  if (errors)
    *errors = 0;
  if (stat) {
    stat->flags = 0;
    stat->cbInQue = in;
    stat->cbOutQue = out;
  }
  return 1;
}

BOOL EscapeCommFunction(intptr_t h, DWORD func) {
  int fd = handle(h), r;
  if (fd < 0)
    return fail();
  switch (func) {
  case 3: r = set_line(fd, TIOCM_RTS, 1); break;  /* SETRTS */
  case 4: r = set_line(fd, TIOCM_RTS, 0); break;  /* CLRRTS */
  case 5: r = set_line(fd, TIOCM_DTR, 1); break;  /* SETDTR */
  case 6: r = set_line(fd, TIOCM_DTR, 0); break;  /* CLRDTR */
  case 8: r = ioctl(fd, TIOCSBRK); break;  /* SETBREAK */
  case 9: r = ioctl(fd, TIOCCBRK); break;  /* CLRBREAK */
  default: errno = EINVAL; r = -1; break;
  }
  return r == 0 ? 1 : fail();
}

BOOL GetCommModemStatus(intptr_t h, DWORD *status) {
  int fd = handle(h), line;
  if (fd < 0 || ioctl(fd, TIOCMGET, &line) != 0)
    return fail();
  *status = (line & TIOCM_CTS ? 0x10 : 0) | (line & TIOCM_DSR ? 0x20 : 0) |
            (line & TIOCM_RI ? 0x40 : 0) | (line & TIOCM_CD ? 0x80 : 0);
  return 1;
}

/* Waits until the output has been sent. */
BOOL FlushFileBuffers(intptr_t h) {
  int fd = handle(h);
  return fd < 0 || tcdrain(fd) != 0 ? fail() : 1;
}

BOOL CloseHandle(intptr_t h) {
  int fd = handle(h);
  return fd < 0 || close(fd) != 0 ? fail() : 1;
}
