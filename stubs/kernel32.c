/*
 * Stand-in for kernel32.dll, mapped by dllmap (CommonToolLibrary.dll.config): the calls of
 * CommonToolLibrary's NativeMethods.
 *
 * Dynamic libraries: LoadLibrary, GetProcAddress, FreeLibrary and SetDllDirectory, on dlopen.
 * Backslashes in paths are read as slashes.
 *
 * Comm ports: CreateFile, ReadFile, WriteFile, CloseHandle, CancelIo and the comm calls of
 * NativeComPort (and GetCommState), on termios and ioctl.
 *
 * Names. CreateFile takes "COM<n>" or "\\.\COM<n>": the path in the environment variable
 * COM<n> when it is set (e.g. COM7=/tmp/ttyV0), else /dev/ttyS<n-1>. Any other name is a path,
 * backslashes read as slashes. Its access, share and creation values may be the .NET FileAccess
 * and FileMode ones that NativeMethods passes or the Win32 GENERIC_* and dispositions.
 *
 * Like a Windows comm port, a terminal is opened for exclusive use (flock; a second CreateFile
 * answers ERROR_ACCESS_DENIED), in raw binary mode, and it raises DTR and RTS. The handle is
 * synchronous: ReadFile and WriteFile block as COMMTIMEOUTS says, WaitCommEvent blocks until a
 * masked event. CancelIo cancels what the calling thread has pending, which on a synchronous
 * handle is nothing. CloseHandle ends the waits of other threads on the handle; they answer
 * ERROR_OPERATION_ABORTED.
 *
 * SetCommState applies the DCB to termios: rate (the standard ones, else
 * ERROR_INVALID_PARAMETER), data bits, parity, stop bits, RTS/CTS and XON/XOFF flow control,
 * and the DTR and RTS control modes. GetCommState gives back the DCB as last set.
 *
 * Pseudo-terminals. A pseudo-terminal (a virtual port: no modem lines) is always 8 bits without
 * parity on Linux; there the stand-in keeps data bits and parity in its DCB only. It has no
 * modem lines either, so the stand-in wires the port as a loopback plug would: RTS to CTS, DTR
 * to DSR and RLSD (carrier detect), RING off. A device with modem lines (TIOCMGET) reports and
 * drives its own.
 *
 * Events are sampled every few milliseconds: EV_RXCHAR when bytes arrived since the last report,
 * EV_TXEMPTY when the output queue drained after a write, EV_CTS/EV_DSR/EV_RLSD/EV_RING when the
 * line changed, EV_BREAK and EV_ERR from the driver's counters (TIOCGICOUNT, where it has them).
 * EV_RXFLAG (the DCB's EvtChar) is not reported: a terminal cannot be peeked.
 *
 * Failures return FALSE (INVALID_HANDLE_VALUE for CreateFile) with errno set to the Win32 error
 * code, which Mono hands to Marshal.GetLastWin32Error for SetLastError DllImports.
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <linux/serial.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

static char dllDirectory[PATH_MAX];

static void to_slashes(char *dst, const char *src, size_t size)
{
    snprintf(dst, size, "%s", src);
    for (char *c = dst; *c; c++)
        if (*c == '\\')
            *c = '/';
}

EXPORT int SetDllDirectory(const char *path)
{
    if (path == NULL) {
        dllDirectory[0] = 0;
        return 1;
    }
    to_slashes(dllDirectory, path, sizeof dllDirectory);
    return 1;
}

EXPORT void *LoadLibrary(const char *fileName)
{
    char path[PATH_MAX], full[2 * PATH_MAX + 2];
    if (fileName == NULL)
        return NULL;
    to_slashes(path, fileName, sizeof path);
    if (strchr(path, '/') == NULL && dllDirectory[0]) {
        snprintf(full, sizeof full, "%s/%s", dllDirectory, path);
        void *handle = dlopen(full, RTLD_NOW | RTLD_LOCAL);
        if (handle != NULL)
            return handle;
    }
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

EXPORT void *GetProcAddress(void *module, const char *procName)
{
    if (module == NULL || procName == NULL)
        return NULL;
    return dlsym(module, procName);
}

EXPORT int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_WRITE_PROTECT 19
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_DEVICE 1117

#define MAXDWORD 0xFFFFFFFFu
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

#define EV_RXCHAR 0x0001
#define EV_TXEMPTY 0x0004
#define EV_CTS 0x0008
#define EV_DSR 0x0010
#define EV_RLSD 0x0020
#define EV_BREAK 0x0040
#define EV_ERR 0x0080
#define EV_RING 0x0100
#define EV_ALL 0x1FFF

#define CE_RXOVER 0x0001
#define CE_OVERRUN 0x0002
#define CE_RXPARITY 0x0004
#define CE_FRAME 0x0008
#define CE_BREAK 0x0010

#define PURGE_TXABORT 0x1
#define PURGE_RXABORT 0x2
#define PURGE_TXCLEAR 0x4
#define PURGE_RXCLEAR 0x8

#define TICK_MS 5
#define MAX_PORTS 64
#define HANDLE_BASE 0x10000

struct dcb {
    uint32_t DCBlength;
    uint32_t BaudRate;
    uint32_t flags;     /* fBinary:1 fParity:1 fOutxCtsFlow:1 fOutxDsrFlow:1 fDtrControl:2 ... */
    uint16_t wReserved;
    uint16_t XonLim;
    uint16_t XoffLim;
    uint8_t ByteSize;
    uint8_t Parity;
    uint8_t StopBits;
    char XonChar;
    char XoffChar;
    char ErrorChar;
    char EofChar;
    char EvtChar;
    uint16_t wReserved1;
};

struct commtimeouts {
    uint32_t ReadIntervalTimeout;
    uint32_t ReadTotalTimeoutMultiplier;
    uint32_t ReadTotalTimeoutConstant;
    uint32_t WriteTotalTimeoutMultiplier;
    uint32_t WriteTotalTimeoutConstant;
};

struct comstat {
    uint32_t flags;
    uint32_t cbInQue;
    uint32_t cbOutQue;
};

struct commprop {
    uint16_t wPacketLength;
    uint16_t wPacketVersion;
    uint32_t dwServiceMask;
    uint32_t dwReserved1;
    uint32_t dwMaxTxQueue;
    uint32_t dwMaxRxQueue;
    uint32_t dwMaxBaud;
    uint32_t dwProvSubType;
    uint32_t dwProvCapabilities;
    uint32_t dwSettableParams;
    uint32_t dwSettableBaud;
    uint16_t wSettableData;
    uint16_t wSettableStopParity;
    uint32_t dwCurrentTxQueue;
    uint32_t dwCurrentRxQueue;
    uint32_t dwProvSpec1;
    uint32_t dwProvSpec2;
    uint16_t wcProvChar[1];
};

struct port {
    int used;
    int closing;
    int refs;
    int fd;
    int tty;
    int loopback;           /* no modem lines: the outputs are kept here and looped back */
    int outLines;           /* TIOCM_DTR | TIOCM_RTS of a loopback port */
    int lastLines;
    uint32_t mask;
    uint32_t history;       /* masked and unmasked events not yet reported */
    unsigned maskGen;       /* SetCommMask completes a pending wait */
    unsigned rxAbort, txAbort;
    struct commtimeouts timeouts;
    uint64_t consumed;      /* bytes read or purged; consumed + queued = received */
    uint64_t reported;      /* received bytes already reported by EV_RXCHAR */
    int txPending;
    int haveCounts;
    struct serial_icounter_struct counts;
    uint32_t errors;        /* CE_* since the last ClearCommError */
    struct dcb dcb;         /* as last set, for GetCommState */
};

static struct port ports[MAX_PORTS];
static pthread_mutex_t commLock = PTHREAD_MUTEX_INITIALIZER;

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: case ENXIO: case ENODEV: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: case ENAMETOOLONG: case ELOOP: return ERROR_PATH_NOT_FOUND;
    case EMFILE: case ENFILE: return ERROR_TOO_MANY_OPEN_FILES;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EEXIST: return ERROR_FILE_EXISTS;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case ENOTTY: return ERROR_INVALID_FUNCTION;
    case EIO: return ERROR_IO_DEVICE;
    case EINTR: return ERROR_OPERATION_ABORTED;
    default: return ERROR_GEN_FAILURE;
    }
}

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void nap(int ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000 };
    nanosleep(&ts, NULL);
}

/* Takes a reference on an open port; NULL (errno ERROR_INVALID_HANDLE) for any other handle. */
static struct port *acquire(void *handle)
{
    intptr_t h = (intptr_t)handle - HANDLE_BASE;
    if (h < 0 || h % 4 != 0 || h / 4 >= MAX_PORTS) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    pthread_mutex_lock(&commLock);
    struct port *p = &ports[h / 4];
    if (!p->used || p->closing) {
        pthread_mutex_unlock(&commLock);
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    p->refs++;
    pthread_mutex_unlock(&commLock);
    return p;
}

/* Drops the reference; the last one out of a closed port closes its descriptor. */
static void release(struct port *p)
{
    pthread_mutex_lock(&commLock);
    if (--p->refs == 0 && p->closing) {
        close(p->fd);
        memset(p, 0, sizeof *p);
    }
    pthread_mutex_unlock(&commLock);
}

/* The port's calls answer with one of these, so errno survives the release. */
static int done(struct port *p, int ok, int error)
{
    release(p);
    errno = ok ? 0 : error;
    return ok;
}

/* TIOCM_* lines of the port; commLock held. */
static int lines(struct port *p)
{
    if (p->loopback) {
        int l = p->outLines;
        if (l & TIOCM_RTS)
            l |= TIOCM_CTS;
        if (l & TIOCM_DTR)
            l |= TIOCM_DSR | TIOCM_CAR;
        return l;
    }
    int l = 0;
    ioctl(p->fd, TIOCMGET, &l);
    return l;
}

static int set_line(struct port *p, int line, int on)
{
    if (p->loopback) {
        if (on)
            p->outLines |= line;
        else
            p->outLines &= ~line;
        return 1;
    }
    return ioctl(p->fd, on ? TIOCMBIS : TIOCMBIC, &line) == 0;
}

static int queued(int fd, unsigned long request)
{
    int n = 0;
    return ioctl(fd, request, &n) == 0 && n > 0 ? n : 0;
}

/* Samples the port and adds what changed since the last sample to its history; commLock held. */
static void sample(struct port *p)
{
    uint32_t ev = 0;
    int l = lines(p), changed = l ^ p->lastLines;
    p->lastLines = l;
    if (changed & TIOCM_CTS)
        ev |= EV_CTS;
    if (changed & TIOCM_DSR)
        ev |= EV_DSR;
    if (changed & TIOCM_CAR)
        ev |= EV_RLSD;
    if (changed & TIOCM_RNG)
        ev |= EV_RING;

    uint64_t received = p->consumed + (uint64_t)queued(p->fd, FIONREAD);
    if (received > p->reported) {
        ev |= EV_RXCHAR;
        p->reported = received;
    }
    if (p->txPending && queued(p->fd, TIOCOUTQ) == 0) {
        ev |= EV_TXEMPTY;
        p->txPending = 0;
    }

    struct serial_icounter_struct c;
    if (p->haveCounts && ioctl(p->fd, TIOCGICOUNT, &c) == 0) {
        if (c.brk != p->counts.brk) {
            ev |= EV_BREAK;
            p->errors |= CE_BREAK;
        }
        if (c.frame != p->counts.frame)
            p->errors |= CE_FRAME;
        if (c.overrun != p->counts.overrun)
            p->errors |= CE_OVERRUN;
        if (c.parity != p->counts.parity)
            p->errors |= CE_RXPARITY;
        if (c.buf_overrun != p->counts.buf_overrun)
            p->errors |= CE_RXOVER;
        if (c.frame != p->counts.frame || c.overrun != p->counts.overrun
            || c.parity != p->counts.parity || c.buf_overrun != p->counts.buf_overrun)
            ev |= EV_ERR;
        p->counts = c;
    }
    p->history |= ev;
}

static void make_raw(struct termios *t)
{
    cfmakeraw(t);
    t->c_cflag |= CLOCAL | CREAD;
    t->c_cc[VMIN] = 0;
    t->c_cc[VTIME] = 0;
}

static const struct { uint32_t baud; speed_t speed; } rates[] = {
    { 50, B50 }, { 75, B75 }, { 110, B110 }, { 134, B134 }, { 150, B150 }, { 200, B200 },
    { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 1800, B1800 }, { 2400, B2400 },
    { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
    { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 },
    { 500000, B500000 }, { 576000, B576000 }, { 921600, B921600 }, { 1000000, B1000000 },
    { 1152000, B1152000 }, { 1500000, B1500000 }, { 2000000, B2000000 },
    { 2500000, B2500000 }, { 3000000, B3000000 }, { 3500000, B3500000 },
    { 4000000, B4000000 },
};

static speed_t speed_of(uint32_t baud)
{
    for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].baud == baud)
            return rates[i].speed;
    return B0;
}

static uint32_t baud_of(speed_t speed)
{
    for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].speed == speed)
            return rates[i].baud;
    return 9600;
}

static int com_number(const char *name)
{
    if (strncasecmp(name, "COM", 3) != 0 || name[3] == 0)
        return 0;
    for (const char *c = name + 3; *c; c++)
        if (*c < '0' || *c > '9')
            return 0;
    return atoi(name + 3);
}

EXPORT void *CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security,
                        uint32_t disposition, uint32_t flags, void *templateFile)
{
    char path[PATH_MAX];
    void *invalid = (void *)(intptr_t)-1;
    if (fileName == NULL || fileName[0] == 0) {
        errno = ERROR_PATH_NOT_FOUND;
        return invalid;
    }
    to_slashes(path, fileName, sizeof path);
    const char *name = strncmp(path, "//./", 4) == 0 ? path + 4 : path;
    int com = com_number(name);
    if (com > 0) {
        char var[16];
        snprintf(var, sizeof var, "COM%d", com);
        const char *mapped = getenv(var);
        if (mapped != NULL && mapped[0])
            snprintf(path, sizeof path, "%s", mapped);
        else
            snprintf(path, sizeof path, "/dev/ttyS%d", com - 1);
        name = path;
    }

    int reads = (access & (1 | GENERIC_READ)) != 0, writes = (access & (2 | GENERIC_WRITE)) != 0;
    int oflags = reads && writes ? O_RDWR : writes ? O_WRONLY : O_RDONLY;
    switch (disposition) {
    case 1: oflags |= O_CREAT | O_EXCL; break;      /* CREATE_NEW, FileMode.CreateNew */
    case 2: oflags |= O_CREAT | O_TRUNC; break;     /* CREATE_ALWAYS, FileMode.Create */
    case 3: break;                                  /* OPEN_EXISTING, FileMode.Open */
    case 4: oflags |= O_CREAT; break;               /* OPEN_ALWAYS, FileMode.OpenOrCreate */
    case 5: oflags |= O_TRUNC; break;               /* TRUNCATE_EXISTING, FileMode.Truncate */
    case 6: oflags |= O_CREAT | O_APPEND; break;    /* FileMode.Append */
    default:
        errno = ERROR_INVALID_PARAMETER;
        return invalid;
    }

    int fd = open(name, oflags | O_NOCTTY | O_NONBLOCK | O_CLOEXEC, 0666);
    if (fd < 0) {
        errno = win32_error(errno);
        return invalid;
    }
    int tty = isatty(fd);
    if (tty) {
        struct termios t;
        if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
            close(fd);
            errno = ERROR_ACCESS_DENIED;
            return invalid;
        }
        if (tcgetattr(fd, &t) == 0) {
            make_raw(&t);
            tcsetattr(fd, TCSANOW, &t);
        }
    } else {
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
    }

    pthread_mutex_lock(&commLock);
    for (int i = 0; i < MAX_PORTS; i++) {
        struct port *p = &ports[i];
        if (p->used)
            continue;
        memset(p, 0, sizeof *p);
        p->used = 1;
        p->fd = fd;
        p->tty = tty;
        if (tty) {
            int l;
            p->loopback = ioctl(fd, TIOCMGET, &l) != 0;
            set_line(p, TIOCM_DTR | TIOCM_RTS, 1);
            p->lastLines = lines(p);
            p->haveCounts = ioctl(fd, TIOCGICOUNT, &p->counts) == 0;
            struct termios t;
            tcgetattr(fd, &t);
            p->dcb = (struct dcb){ .DCBlength = sizeof(struct dcb), .BaudRate = baud_of(cfgetospeed(&t)),
                                   .flags = 1 | (1 << 4) | (1 << 12), .ByteSize = 8,
                                   .XonChar = 0x11, .XoffChar = 0x13 };
        }
        pthread_mutex_unlock(&commLock);
        errno = 0;
        return (void *)(intptr_t)(HANDLE_BASE + 4 * i);
    }
    pthread_mutex_unlock(&commLock);
    close(fd);
    errno = ERROR_TOO_MANY_OPEN_FILES;
    return invalid;
}

EXPORT int CloseHandle(void *handle)
{
    struct port *p = acquire(handle);
    if (p == NULL)
        return 0;
    pthread_mutex_lock(&commLock);
    p->closing = 1;
    /* The device is free at once, as on Windows; the descriptor itself stays until the calls
       still running on it (waits of other threads) have left. */
    flock(p->fd, LOCK_UN);
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int CancelIo(void *handle)
{
    /* Synchronous handle: the calling thread has nothing pending while it runs this. */
    struct port *p = acquire(handle);
    return p == NULL ? 0 : done(p, 1, 0);
}

/* Wait of at most TICK_MS for the descriptor; 0 once past the deadline (-1: none). */
static int wait_fd(int fd, short events, int64_t deadline)
{
    int ms = TICK_MS;
    if (deadline >= 0) {
        int64_t left = deadline - now_ms();
        if (left <= 0)
            return 0;
        if (left < ms)
            ms = (int)left;
    }
    struct pollfd pfd = { fd, events, 0 };
    if (poll(&pfd, 1, ms) > 0 && (pfd.revents & (POLLHUP | POLLERR | POLLNVAL)))
        nap(ms);    /* a hung-up peer: no busy loop */
    return 1;
}

/* Whether a transfer begun at abort generation gen has been cut short. */
static int aborted(struct port *p, unsigned gen, unsigned now)
{
    return p->closing || gen != now;
}

EXPORT int ReadFile(void *handle, uint8_t *buffer, uint32_t count, uint32_t *bytesRead, void *overlapped)
{
    if (bytesRead != NULL)
        *bytesRead = 0;
    struct port *p = acquire(handle);
    if (p == NULL)
        return 0;
    if (count > 0 && buffer == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    if (!p->tty) {
        ssize_t r = count > 0 ? read(p->fd, buffer, count) : 0;
        if (r >= 0 && bytesRead != NULL)
            *bytesRead = (uint32_t)r;
        return done(p, r >= 0, win32_error(errno));
    }

    pthread_mutex_lock(&commLock);
    struct commtimeouts t = p->timeouts;
    unsigned gen = p->rxAbort;
    pthread_mutex_unlock(&commLock);

    /* The COMMTIMEOUTS cases: return what is there at once; wait for the first byte at most
       the constant; or read all count bytes, ended by the total and the interval timeouts. */
    int immediate = t.ReadIntervalTimeout == MAXDWORD && t.ReadTotalTimeoutMultiplier == 0
                    && t.ReadTotalTimeoutConstant == 0;
    int firstByte = t.ReadIntervalTimeout == MAXDWORD && t.ReadTotalTimeoutMultiplier == MAXDWORD
                    && t.ReadTotalTimeoutConstant > 0 && t.ReadTotalTimeoutConstant < MAXDWORD;
    int64_t start = now_ms(), deadline = -1, interval = 0, last = 0;
    if (firstByte)
        deadline = start + t.ReadTotalTimeoutConstant;
    else if (!immediate && (t.ReadTotalTimeoutMultiplier || t.ReadTotalTimeoutConstant))
        deadline = start + (int64_t)t.ReadTotalTimeoutMultiplier * count + t.ReadTotalTimeoutConstant;
    if (!immediate && !firstByte && t.ReadIntervalTimeout != 0 && t.ReadIntervalTimeout != MAXDWORD)
        interval = t.ReadIntervalTimeout;

    uint32_t got = 0;
    int ok = 1, error = 0;
    while (got < count) {
        if (aborted(p, gen, p->rxAbort)) {
            ok = 0;
            error = ERROR_OPERATION_ABORTED;
            break;
        }
        ssize_t r = read(p->fd, buffer + got, count - got);
        if (r > 0) {
            got += (uint32_t)r;
            last = now_ms();
            pthread_mutex_lock(&commLock);
            p->consumed += (uint64_t)r;
            pthread_mutex_unlock(&commLock);
            if (firstByte)
                break;
            continue;
        }
        if (r < 0 && errno != EAGAIN && errno != EINTR && errno != EIO) {
            ok = 0;
            error = win32_error(errno);
            break;
        }
        if (immediate)
            break;
        int64_t until = deadline;
        if (interval && got > 0 && (until < 0 || last + interval < until))
            until = last + interval;
        if (!wait_fd(p->fd, POLLIN, until))
            break;
    }
    if (bytesRead != NULL)
        *bytesRead = got;
    return done(p, ok, error);
}

EXPORT int WriteFile(void *handle, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    if (written != NULL)
        *written = 0;
    struct port *p = acquire(handle);
    if (p == NULL)
        return 0;
    if (count > 0 && buffer == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    if (!p->tty) {
        ssize_t r = count > 0 ? write(p->fd, buffer, count) : 0;
        if (r >= 0 && written != NULL)
            *written = (uint32_t)r;
        return done(p, r >= 0, win32_error(errno));
    }

    pthread_mutex_lock(&commLock);
    struct commtimeouts t = p->timeouts;
    unsigned gen = p->txAbort;
    pthread_mutex_unlock(&commLock);
    int64_t deadline = -1;
    if (t.WriteTotalTimeoutMultiplier || t.WriteTotalTimeoutConstant)
        deadline = now_ms() + (int64_t)t.WriteTotalTimeoutMultiplier * count + t.WriteTotalTimeoutConstant;

    uint32_t sent = 0;
    int ok = 1, error = 0;
    while (sent < count) {
        if (aborted(p, gen, p->txAbort)) {
            ok = 0;
            error = ERROR_OPERATION_ABORTED;
            break;
        }
        ssize_t r = write(p->fd, buffer + sent, count - sent);
        if (r > 0) {
            sent += (uint32_t)r;
            pthread_mutex_lock(&commLock);
            p->txPending = 1;
            pthread_mutex_unlock(&commLock);
            continue;
        }
        if (r < 0 && errno != EAGAIN && errno != EINTR) {
            ok = 0;
            error = win32_error(errno);
            break;
        }
        if (!wait_fd(p->fd, POLLOUT, deadline))
            break;  /* a write timeout completes with the bytes sent so far */
    }
    if (written != NULL)
        *written = sent;
    return done(p, ok, error);
}

/* Acquires a comm port: a handle of a terminal. */
static struct port *acquire_comm(void *handle)
{
    struct port *p = acquire(handle);
    if (p != NULL && !p->tty) {
        done(p, 0, ERROR_INVALID_FUNCTION);
        return NULL;
    }
    return p;
}

EXPORT int PurgeComm(void *handle, uint32_t flags)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (flags & ~0xFu)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    if (flags & PURGE_TXABORT)
        p->txAbort++;
    if (flags & PURGE_RXABORT)
        p->rxAbort++;
    if (flags & PURGE_TXCLEAR)
        tcflush(p->fd, TCOFLUSH);
    if (flags & PURGE_RXCLEAR) {
        /* what is thrown away counts as consumed, so it raises no EV_RXCHAR */
        p->consumed += (uint64_t)queued(p->fd, FIONREAD);
        tcflush(p->fd, TCIFLUSH);
    }
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int GetCommModemStatus(void *handle, uint32_t *status)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (status == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    int l = lines(p);
    pthread_mutex_unlock(&commLock);
    *status = (l & TIOCM_CTS ? 0x10 : 0) | (l & TIOCM_DSR ? 0x20 : 0) | (l & TIOCM_RNG ? 0x40 : 0)
              | (l & TIOCM_CAR ? 0x80 : 0);
    return done(p, 1, 0);
}

EXPORT int ClearCommError(void *handle, uint32_t *errors, struct comstat *stat)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    pthread_mutex_lock(&commLock);
    sample(p);
    if (errors != NULL)
        *errors = p->errors;
    p->errors = 0;
    if (stat != NULL) {
        stat->flags = 0;
        stat->cbInQue = (uint32_t)queued(p->fd, FIONREAD);
        stat->cbOutQue = (uint32_t)queued(p->fd, TIOCOUTQ);
    }
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int GetCommProperties(void *handle, struct commprop *prop)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (prop == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    memset(prop, 0, sizeof *prop);
    prop->wPacketLength = sizeof *prop;
    prop->wPacketVersion = 2;
    prop->dwServiceMask = 1;                /* SP_SERIALCOMM */
    prop->dwMaxBaud = 0x10000000;           /* BAUD_USER */
    prop->dwProvSubType = 1;                /* PST_RS232 */
    prop->dwProvCapabilities = 0xFF;        /* DTR/DSR, RTS/CTS, RLSD, parity check, XON/XOFF,
                                               settable XON/XOFF, total and interval timeouts */
    prop->dwSettableParams = 0x7F;          /* parity, baud, data bits, stop bits, handshaking,
                                               parity check, RLSD */
    prop->dwSettableBaud = 0x10000000 | 0x3FFFF;
    prop->wSettableData = 0x000F;           /* DATABITS_5 .. DATABITS_8 */
    prop->wSettableStopParity = 0x1F07;     /* STOPBITS_10/15/20, PARITY_NONE/ODD/EVEN/MARK/SPACE */
    prop->dwCurrentTxQueue = 4096;          /* the tty layer's buffers */
    prop->dwCurrentRxQueue = 4096;
    return done(p, 1, 0);
}

EXPORT int EscapeCommFunction(void *handle, uint32_t function)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    int ok;
    pthread_mutex_lock(&commLock);
    switch (function) {
    case 1: ok = tcflow(p->fd, TCOOFF) == 0; break;                 /* SETXOFF */
    case 2: ok = tcflow(p->fd, TCOON) == 0; break;                  /* SETXON */
    case 3: ok = set_line(p, TIOCM_RTS, 1); break;                  /* SETRTS */
    case 4: ok = set_line(p, TIOCM_RTS, 0); break;                  /* CLRRTS */
    case 5: ok = set_line(p, TIOCM_DTR, 1); break;                  /* SETDTR */
    case 6: ok = set_line(p, TIOCM_DTR, 0); break;                  /* CLRDTR */
    case 7: ok = 1; break;                                          /* RESETDEV: printers only */
    case 8: ok = ioctl(p->fd, TIOCSBRK) == 0; break;                /* SETBREAK */
    case 9: ok = ioctl(p->fd, TIOCCBRK) == 0; break;                /* CLRBREAK */
    default:
        pthread_mutex_unlock(&commLock);
        return done(p, 0, ERROR_INVALID_PARAMETER);
    }
    int error = win32_error(errno);
    pthread_mutex_unlock(&commLock);
    return done(p, ok, error);
}

EXPORT int SetCommState(void *handle, const struct dcb *dcb)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (dcb == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    uint32_t f = dcb->flags;
    int parityCheck = (f >> 1) & 1, ctsFlow = (f >> 2) & 1, dtrControl = (f >> 4) & 3;
    int outX = (f >> 8) & 1, inX = (f >> 9) & 1, rtsControl = (f >> 12) & 3;
    speed_t speed = speed_of(dcb->BaudRate);
    if (speed == B0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2
        || (dcb->StopBits == 1 && dcb->ByteSize != 5) || (dcb->StopBits == 2 && dcb->ByteSize == 5)
        || dtrControl == 3 || ((outX || inX) && dcb->XonChar == dcb->XoffChar))
        return done(p, 0, ERROR_INVALID_PARAMETER);

    struct termios t;
    if (tcgetattr(p->fd, &t) != 0)
        return done(p, 0, win32_error(errno));
    make_raw(&t);
    static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
    t.c_cflag = (t.c_cflag & ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS))
                | sizes[dcb->ByteSize - 5];
    switch (dcb->Parity) {
    case 1: t.c_cflag |= PARENB | PARODD; break;            /* ODDPARITY */
    case 2: t.c_cflag |= PARENB; break;                     /* EVENPARITY */
    case 3: t.c_cflag |= PARENB | PARODD | CMSPAR; break;   /* MARKPARITY */
    case 4: t.c_cflag |= PARENB | CMSPAR; break;            /* SPACEPARITY */
    }
    if (dcb->Parity != 0 && parityCheck)
        t.c_iflag |= INPCK;
    if (dcb->StopBits != 0)
        t.c_cflag |= CSTOPB;    /* 1.5 stop bits with 5 data bits, else 2 */
    if (ctsFlow || rtsControl == 2)
        t.c_cflag |= CRTSCTS;
    if (outX)
        t.c_iflag |= IXON;
    if (inX)
        t.c_iflag |= IXOFF;
    t.c_cc[VSTART] = (cc_t)dcb->XonChar;
    t.c_cc[VSTOP] = (cc_t)dcb->XoffChar;
    cfsetispeed(&t, speed);
    cfsetospeed(&t, speed);
    int set = tcsetattr(p->fd, TCSANOW, &t);
    if (set != 0 && errno == EINVAL && p->loopback) {
        /* A pseudo-terminal stays 8 bits without parity (glibc reports the refused bits as
           EINVAL); with no line to frame, it keeps the rest and GetCommState the whole DCB. */
        t.c_cflag = (t.c_cflag & ~(CSIZE | PARENB | PARODD | CMSPAR)) | CS8;
        set = tcsetattr(p->fd, TCSANOW, &t);
    }
    if (set != 0)
        return done(p, 0, win32_error(errno));

    /* DTR/RTS: disabled drops the line; enabled, handshake and toggle raise it (the tty layer
       drives RTS itself under CRTSCTS and has no DTR handshake). */
    pthread_mutex_lock(&commLock);
    set_line(p, TIOCM_DTR, dtrControl != 0);
    set_line(p, TIOCM_RTS, rtsControl != 0);
    p->dcb = *dcb;
    p->dcb.DCBlength = sizeof(struct dcb);
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int GetCommState(void *handle, struct dcb *dcb)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (dcb == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    *dcb = p->dcb;
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int SetCommTimeouts(void *handle, const struct commtimeouts *timeouts)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (timeouts == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    p->timeouts = *timeouts;
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int SetCommMask(void *handle, uint32_t mask)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (mask & ~(uint32_t)EV_ALL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    sample(p);
    p->history = 0;
    p->mask = mask;
    p->maskGen++;   /* a pending WaitCommEvent completes with no events */
    pthread_mutex_unlock(&commLock);
    return done(p, 1, 0);
}

EXPORT int WaitCommEvent(void *handle, uint32_t *events, void *overlapped)
{
    struct port *p = acquire_comm(handle);
    if (p == NULL)
        return 0;
    if (events == NULL)
        return done(p, 0, ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&commLock);
    unsigned gen = p->maskGen;
    if (p->mask == 0) {
        pthread_mutex_unlock(&commLock);
        return done(p, 0, ERROR_INVALID_PARAMETER);
    }
    for (;;) {
        if (p->closing) {
            pthread_mutex_unlock(&commLock);
            return done(p, 0, ERROR_OPERATION_ABORTED);
        }
        sample(p);
        uint32_t ev = p->history & p->mask;
        if (ev != 0 || p->maskGen != gen) {
            p->history &= ~ev;
            *events = ev;
            pthread_mutex_unlock(&commLock);
            return done(p, 1, 0);
        }
        pthread_mutex_unlock(&commLock);
        nap(TICK_MS);
        pthread_mutex_lock(&commLock);
    }
}
