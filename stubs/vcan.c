/*
 * Stand-in for the CAN adapter plugins (Plugin_PCAN.dll, Plugin_EMS.dll, Plugin_IXXAT.dll,
 * Plugin_Castor.dll) that 002's NativeLibraryInterop links by export name: a virtual CAN bus.
 *
 * Every port opened on the same channel number shares one bus, in any process on this machine:
 * the bus is a ring of frames in POSIX shared memory (/dev/shm/vcan-<channel>). A frame written on
 * a port reaches every other port of that channel that is on the bus at the same bitrate, and the
 * writer too when echo is on. A reader that falls a whole ring behind gets
 * CANOPEN_ERROR_CAN_LAYER_OVRFLOW once, so no frame is lost silently. There is no read event:
 * canPortSetReadHandle answers an error and the caller polls.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <stdio.h>
#include <unistd.h>

#ifndef EXPORT
#define EXPORT __attribute__((visibility("default")))
#endif
/* A library that builds this file in (evrarex.c) numbers its ports apart, so that its frames
   and those of a plugin in the same process are not taken for each other's own. */
#ifndef VCAN_PORT_BASE
#define VCAN_PORT_BASE 0
#endif

/* CANOpenStatus values of 002 */
#define CANOPEN_OK 0
#define CANOPEN_ARG_ERROR -1
#define CANOPEN_ERROR_CAN_LAYER -101
#define CANOPEN_ERROR_CAN_LAYER_OVRFLOW -102
#define CANOPEN_ERROR_HW_NOT_CONNECTED -104
#define CANOPEN_OUT_OF_CAN_INTERFACES -107
#define CANOPEN_ERROR_NO_MESSAGE -109
#define CANOPEN_ERROR_NOT_IMPLEMENTED -110

#define RING_SIZE 8192u
#define MAX_PORTS 64
#define BUS_MAGIC 0x5643414E00000002ull

struct frame {
    uint64_t seq;       /* sequence number + 1 once published, 0 while free */
    uint64_t sender;
    int32_t id;
    uint32_t dlc;
    uint32_t flags;
    int32_t bitrate;
    uint8_t data[8];
};

struct bus {
    uint64_t magic;
    uint64_t next;      /* next sequence number to claim */
    struct frame ring[RING_SIZE];
};

struct port {
    int used;
    struct bus *bus;
    uint64_t cursor;
    uint64_t sender;
    int32_t bitrate;
    int echo;
    int busOn;
};

static struct port ports[MAX_PORTS];
static pthread_mutex_t portsLock = PTHREAD_MUTEX_INITIALIZER;

static struct bus *map_bus(int channel)
{
    char name[64];
    snprintf(name, sizeof name, "/vcan-%d", channel);
    int fd = shm_open(name, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return NULL;
    flock(fd, LOCK_EX);
    struct stat st;
    if (fstat(fd, &st) != 0 || (st.st_size != sizeof(struct bus) && ftruncate(fd, sizeof(struct bus)) != 0)) {
        flock(fd, LOCK_UN);
        close(fd);
        return NULL;
    }
    struct bus *bus = mmap(NULL, sizeof(struct bus), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (bus != MAP_FAILED && __atomic_load_n(&bus->magic, __ATOMIC_ACQUIRE) != BUS_MAGIC) {
        memset(bus, 0, sizeof(struct bus));
        __atomic_store_n(&bus->magic, BUS_MAGIC, __ATOMIC_RELEASE);
    }
    flock(fd, LOCK_UN);
    close(fd);
    return bus == MAP_FAILED ? NULL : bus;
}

static struct port *get_port(int handle)
{
    if (handle < 0 || handle >= MAX_PORTS || !ports[handle].used)
        return NULL;
    return &ports[handle];
}

EXPORT int canPortLibraryInit(void)
{
    return CANOPEN_OK;
}

EXPORT int canPortOpen(int channel, int *handle)
{
    *handle = -1;
    if (channel < 0)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&portsLock);
    for (int i = 0; i < MAX_PORTS; i++) {
        if (!ports[i].used) {
            struct bus *bus = map_bus(channel);
            if (bus == NULL) {
                pthread_mutex_unlock(&portsLock);
                return CANOPEN_ERROR_CAN_LAYER;
            }
            memset(&ports[i], 0, sizeof ports[i]);
            ports[i].used = 1;
            ports[i].bus = bus;
            ports[i].sender = ((uint64_t)getpid() << 16) | (uint64_t)(VCAN_PORT_BASE + i + 1);
            *handle = i;
            pthread_mutex_unlock(&portsLock);
            return CANOPEN_OK;
        }
    }
    pthread_mutex_unlock(&portsLock);
    return CANOPEN_OUT_OF_CAN_INTERFACES;
}

EXPORT int canPortClose(int handle)
{
    struct port *p = get_port(handle);
    if (p == NULL)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    pthread_mutex_lock(&portsLock);
    munmap(p->bus, sizeof(struct bus));
    p->used = 0;
    pthread_mutex_unlock(&portsLock);
    return CANOPEN_OK;
}

EXPORT int canPortBitrateSet(int handle, int bitrate)
{
    struct port *p = get_port(handle);
    if (p == NULL)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    if (bitrate <= 0)
        return CANOPEN_ARG_ERROR;
    p->bitrate = bitrate;
    return CANOPEN_OK;
}

EXPORT int canPortEcho(int handle, int enabled)
{
    struct port *p = get_port(handle);
    if (p == NULL)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    p->echo = enabled != 0;
    return CANOPEN_OK;
}

EXPORT int canPortGoBusOn(int handle)
{
    struct port *p = get_port(handle);
    if (p == NULL)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    /* frames written before the port joined the bus are not delivered */
    p->cursor = __atomic_load_n(&p->bus->next, __ATOMIC_ACQUIRE);
    p->busOn = 1;
    return CANOPEN_OK;
}

EXPORT int canPortGoBusOff(int handle)
{
    struct port *p = get_port(handle);
    if (p == NULL)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    p->busOn = 0;
    return CANOPEN_OK;
}

EXPORT int canPortWrite(int handle, int id, const uint8_t *msg, unsigned int dlc, unsigned int flags)
{
    struct port *p = get_port(handle);
    if (p == NULL || !p->busOn)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    if (dlc > 8 || (dlc > 0 && msg == NULL))
        return CANOPEN_ARG_ERROR;
    struct bus *bus = p->bus;
    uint64_t seq = __atomic_fetch_add(&bus->next, 1, __ATOMIC_ACQ_REL);
    struct frame *f = &bus->ring[seq % RING_SIZE];
    __atomic_store_n(&f->seq, 0, __ATOMIC_RELEASE);
    f->sender = p->sender;
    f->id = id;
    f->dlc = dlc;
    f->flags = flags;
    f->bitrate = p->bitrate;
    memset(f->data, 0, sizeof f->data);
    if (dlc > 0)
        memcpy(f->data, msg, dlc);
    __atomic_store_n(&f->seq, seq + 1, __ATOMIC_RELEASE);
    return CANOPEN_OK;
}

EXPORT int canPortRead(int handle, int *id, uint8_t *msg, unsigned int *dlc, unsigned int *flags)
{
    struct port *p = get_port(handle);
    if (p == NULL || !p->busOn)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    struct bus *bus = p->bus;
    for (;;) {
        uint64_t next = __atomic_load_n(&bus->next, __ATOMIC_ACQUIRE);
        if (p->cursor >= next)
            return CANOPEN_ERROR_NO_MESSAGE;
        if (next - p->cursor > RING_SIZE) {
            p->cursor = next - RING_SIZE;
            return CANOPEN_ERROR_CAN_LAYER_OVRFLOW;
        }
        struct frame *f = &bus->ring[p->cursor % RING_SIZE];
        uint64_t seq = __atomic_load_n(&f->seq, __ATOMIC_ACQUIRE);
        if (seq != p->cursor + 1) {
            if (seq > p->cursor + 1) {          /* already overwritten by a newer frame */
                p->cursor = next > RING_SIZE ? next - RING_SIZE : 0;
                return CANOPEN_ERROR_CAN_LAYER_OVRFLOW;
            }
            return CANOPEN_ERROR_NO_MESSAGE;    /* claimed but not yet written */
        }
        struct frame copy = *f;
        if (__atomic_load_n(&f->seq, __ATOMIC_ACQUIRE) != seq) {
            p->cursor = next > RING_SIZE ? next - RING_SIZE : 0;
            return CANOPEN_ERROR_CAN_LAYER_OVRFLOW;
        }
        p->cursor++;
        if ((copy.sender == p->sender && !p->echo) || copy.bitrate != p->bitrate)
            continue;
        *id = copy.id;
        *dlc = copy.dlc;
        *flags = copy.flags;
        memcpy(msg, copy.data, 8);
        return CANOPEN_OK;
    }
}

EXPORT int canPortSetReadHandle(int handle, void *waitHandle)
{
    (void)handle;
    (void)waitHandle;
    return CANOPEN_ERROR_NOT_IMPLEMENTED;
}

EXPORT int canPortOpenFilter(int handle)
{
    (void)handle;
    return CANOPEN_ERROR_NOT_IMPLEMENTED;
}

EXPORT int canPortSetNodeIDFilter(int handle, unsigned int cobid)
{
    (void)handle;
    (void)cobid;
    return CANOPEN_ERROR_NOT_IMPLEMENTED;
}

EXPORT int canPortCloseFilter(int handle)
{
    (void)handle;
    return CANOPEN_ERROR_NOT_IMPLEMENTED;
}
