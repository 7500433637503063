/*
 * Stand-in for advapi32.dll, mapped by dllmap (CommonToolLibrary.dll.config): the event log
 * calls of EventLogger's Windows event destination.
 *
 * Each ReportEvent appends one line to the event log file: the file named by the environment
 * variable ADVAPI32_EVENTLOG, read at each report, else /tmp/advapi32-eventlog.txt. Processes
 * share it; each line is one append. The fields are separated by tabs:
 *
 *     time  source  type  category  event-id  data  string1  string2 ...
 *
 * time is local, ISO 8601 with milliseconds; source is the name given to RegisterEventSource
 * (with "\\server\" in front when a server was named); type is ERROR, WARNING, INFORMATION,
 * AUDIT_SUCCESS, AUDIT_FAILURE or SUCCESS (another value as its number); category and event-id
 * are decimal; data is the raw data in hex, "-" when there is none. In the strings a backslash,
 * tab, carriage return or line feed is written \\, \t, \r or \n. User SIDs are not recorded.
 *
 * Failures return FALSE with errno set to the Win32 error code, which Mono hands to
 * Marshal.GetLastWin32Error for SetLastError DllImports.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87

#define MAX_SOURCES 256
#define HANDLE_BASE 0x20000
#define DEFAULT_FILE "/tmp/advapi32-eventlog.txt"

static char *sources[MAX_SOURCES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

EXPORT void *RegisterEventSource(const char *server, const char *source)
{
    if (source == NULL || source[0] == 0) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    char *name = malloc(strlen(source) + (server ? strlen(server) : 0) + 4);
    if (name == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    if (server != NULL && server[0])
        sprintf(name, "%s%s\\%s", server[0] == '\\' ? "" : "\\\\", server, source);
    else
        strcpy(name, source);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SOURCES; i++) {
        if (sources[i] == NULL) {
            sources[i] = name;
            pthread_mutex_unlock(&lock);
            errno = 0;
            return (void *)(intptr_t)(HANDLE_BASE + 4 * i);
        }
    }
    pthread_mutex_unlock(&lock);
    free(name);
    errno = ERROR_NOT_ENOUGH_MEMORY;
    return NULL;
}

/* The slot of a registered source, or -1; lock held. */
static int slot(void *handle)
{
    intptr_t h = (intptr_t)handle - HANDLE_BASE;
    if (h < 0 || h % 4 != 0 || h / 4 >= MAX_SOURCES || sources[h / 4] == NULL)
        return -1;
    return (int)(h / 4);
}

EXPORT int DeregisterEventSource(void *handle)
{
    pthread_mutex_lock(&lock);
    int i = slot(handle);
    if (i >= 0) {
        free(sources[i]);
        sources[i] = NULL;
    }
    pthread_mutex_unlock(&lock);
    errno = i >= 0 ? 0 : ERROR_INVALID_HANDLE;
    return i >= 0;
}

/* A growing line. */
struct text {
    char *s;
    size_t len, cap;
    int failed;
};

static void put(struct text *t, const char *s, size_t n)
{
    if (t->len + n + 1 > t->cap) {
        size_t cap = (t->len + n + 1) * 2;
        char *grown = realloc(t->s, cap);
        if (grown == NULL) {
            t->failed = 1;
            return;
        }
        t->s = grown;
        t->cap = cap;
    }
    memcpy(t->s + t->len, s, n);
    t->len += n;
    t->s[t->len] = 0;
}

static void puts_escaped(struct text *t, const char *s)
{
    for (; *s; s++) {
        switch (*s) {
        case '\\': put(t, "\\\\", 2); break;
        case '\t': put(t, "\\t", 2); break;
        case '\r': put(t, "\\r", 2); break;
        case '\n': put(t, "\\n", 2); break;
        default: put(t, s, 1);
        }
    }
}

static const char *type_name(uint16_t type)
{
    switch (type) {
    case 0x0000: return "SUCCESS";
    case 0x0001: return "ERROR";
    case 0x0002: return "WARNING";
    case 0x0004: return "INFORMATION";
    case 0x0008: return "AUDIT_SUCCESS";
    case 0x0010: return "AUDIT_FAILURE";
    default: return NULL;
    }
}

EXPORT int ReportEvent(void *handle, uint16_t type, uint16_t category, uint32_t eventId, void *userSid,
                       uint16_t numStrings, uint32_t dataSize, const char **strings, const uint8_t *rawData)
{
    if ((numStrings > 0 && strings == NULL) || (dataSize > 0 && rawData == NULL)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    struct text line = { 0 };
    char field[64];
    struct timeval now;
    struct tm local;
    gettimeofday(&now, NULL);
    localtime_r(&now.tv_sec, &local);
    strftime(field, sizeof field, "%Y-%m-%dT%H:%M:%S", &local);
    put(&line, field, strlen(field));
    snprintf(field, sizeof field, ".%03ld\t", (long)(now.tv_usec / 1000));
    put(&line, field, strlen(field));

    pthread_mutex_lock(&lock);
    int i = slot(handle);
    if (i >= 0)
        puts_escaped(&line, sources[i]);
    pthread_mutex_unlock(&lock);
    if (i < 0) {
        free(line.s);
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }

    const char *name = type_name(type);
    if (name == NULL) {
        snprintf(field, sizeof field, "%u", type);
        name = field;
    }
    put(&line, "\t", 1);
    put(&line, name, strlen(name));
    snprintf(field, sizeof field, "\t%u\t%u\t", category, eventId);
    put(&line, field, strlen(field));
    if (dataSize == 0)
        put(&line, "-", 1);
    for (uint32_t k = 0; k < dataSize; k++) {
        snprintf(field, sizeof field, "%02X", rawData[k]);
        put(&line, field, 2);
    }
    for (uint16_t k = 0; k < numStrings; k++) {
        put(&line, "\t", 1);
        puts_escaped(&line, strings[k] ? strings[k] : "");
    }
    put(&line, "\n", 1);
    if (line.failed) {
        free(line.s);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }

    const char *path = getenv("ADVAPI32_EVENTLOG");
    if (path == NULL || path[0] == 0)
        path = DEFAULT_FILE;
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0666);
    int ok = fd >= 0 && write(fd, line.s, line.len) == (ssize_t)line.len;
    int error = fd < 0 && (errno == EACCES || errno == EPERM) ? ERROR_ACCESS_DENIED : ERROR_WRITE_FAULT;
    if (fd >= 0)
        close(fd);
    free(line.s);
    errno = ok ? 0 : error;
    return ok;
}
