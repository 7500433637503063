/*
 * Stand-in for the native CANopen library that 005's EvraRexCANopen wraps: the entry points of
 * its NativeMethods and Module1, under the names they are called by.
 *
 * Each object keeps its state: connection, node id, COB-IDs, receive filters, timeouts and
 * period. All adapters are the virtual CAN bus of vcan.c, built in here: the port number is the
 * vcan channel. The calls that transmit (NMT commands, SYNC, PDO transmit, RTR request,
 * heartbeat, LSS) put their frames on that bus, where every other port of the channel at the
 * same bitrate sees them. Nothing is received: the wrappers hand no callback to the library.
 */
#define EXPORT                  /* vcan's own entry points stay inside this library */
#define VCAN_PORT_BASE 0x8000
#include "vcan.c"
#undef EXPORT
#define EXPORT __attribute__((visibility("default")))
/* an entry point that is another one under a second name */
#define ALIAS(name, target) EXPORT __typeof__(target) name __attribute__((alias(#target)))

#include <errno.h>
#include <stdlib.h>
#include <time.h>

/* CanOpenStatus values of 005 that vcan.c does not define */
#define CANOPEN_OUT_OF_MEM -11
#define CANOPEN_NODE_ID_OUT_OF_RANGE -15
#define CANOPEN_CAN_LAYER_FAILED -100
#define CANOPEN_ERROR_HW_CONNECTED -103
#define CANOPEN_ERROR_HW_UNDEFINED -105
#define CANOPEN_UNSUPPORTED_BITRATE -108

#define CAN_MSG_RTR_FLAG 1u     /* CanMessageTypes */
#define MAX_FILTERS 16
#define LSS_MASTER_ID 0x7E5

/* CanConnection: the start of every object */
struct conn {
    uint32_t *filters;          /* COB-IDs let in one by one; NULL until the first */
    uint32_t bitrate;
    int32_t sleepIdle, sleepBusy;   /* dispatcher sleeps in microseconds */
    int8_t port;                /* vcan handle, -1 while not connected */
    uint8_t filterOpen;         /* every frame is let in */
    uint8_t nfilters;
    uint8_t node;               /* own node id; an SDO client's is the remote node's */
};

/* PeriodicTransmitter: SyncProducer and TransmitPDO */
struct periodic {
    struct conn c;
    uint32_t cobid, period;     /* period in ms, 0 until set; the frames carry no data */
    uint8_t running;
    unsigned generation;        /* of the thread that may send */
    pthread_t thread;
    pthread_cond_t wake;
};

struct client_sdo {
    struct conn c;
    uint32_t responseTimeout, readTimeout, writeTimeout;
    uint8_t readCallback, writeCallback;
};

struct sync_server {
    struct conn c;
    uint32_t cobid;
};

struct nmt_master {
    struct conn c;
    uint32_t guardTime[128], heartbeatTime[128];    /* ms per node, 0 = not monitored */
};

struct nmt_slave {
    struct conn c;
    uint8_t state;
};

struct lss_slave {
    struct conn c;
    uint32_t vendorId, productCode, revisionNumber, serialNumber;
};

/* The wrappers allocate the LSS objects themselves, 32 and 92 bytes. */
_Static_assert(sizeof(struct conn) <= 32, "LSSMaster must fit 32 bytes");
_Static_assert(sizeof(struct lss_slave) <= 92, "LSSSlave must fit 92 bytes");

static pthread_mutex_t objLock = PTHREAD_MUTEX_INITIALIZER;
static int adapter;             /* canAdapter: 1 (EMS) to 9 (ZANTHIC), 0 until chosen */

EXPORT void setAdapter(int userAdapter)
{
    adapter = userAdapter;
}

static void conn_init(struct conn *c)
{
    c->port = -1;
    c->filterOpen = 1;
}

static void *make(size_t size)
{
    struct conn *c = calloc(1, size);
    if (c != NULL)
        conn_init(c);
    return c;
}

static struct periodic *make_periodic(uint32_t cobid)
{
    struct periodic *p = make(sizeof *p);
    if (p == NULL)
        return NULL;
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&p->wake, &attr);
    pthread_condattr_destroy(&attr);
    p->cobid = cobid;
    return p;
}

EXPORT void *new_CanMonitor(void) { return make(sizeof(struct conn)); }
EXPORT void *new_ClientSDO(void) { return make(sizeof(struct client_sdo)); }
EXPORT void *new_ServerSDO(void) { return make(sizeof(struct conn)); }
EXPORT void *new_EmcyClient(void) { return make(sizeof(struct conn)); }
EXPORT void *new_EmcyServer(void) { return make(sizeof(struct conn)); }
EXPORT void *new_ReceivePDO(void) { return make(sizeof(struct conn)); }
EXPORT void *new_NMTMaster(void) { return make(sizeof(struct nmt_master)); }
EXPORT void *new_NMTSlave(void) { return make(sizeof(struct nmt_slave)); }
EXPORT void *new_SyncProducer(void) { return make_periodic(0x80); }
/* a TPDO that nothing has set up: TPDO1 of node 0, with no data */
EXPORT void *new_TransmitPDO(void) { return make_periodic(0x180); }

EXPORT void *new_SyncServer(void)
{
    struct sync_server *s = make(sizeof *s);
    if (s != NULL)
        s->cobid = 0x80;
    return s;
}

/* operator new and delete; the LSS constructors build in memory from new */
EXPORT void *new(unsigned int size) { return calloc(1, size); }
EXPORT void delete(void *p) { free(p); }

EXPORT struct conn *ds(struct conn *c)
{
    memset(c, 0, sizeof *c);
    conn_init(c);
    return c;
}

EXPORT struct lss_slave *df(struct lss_slave *s)
{
    memset(s, 0, sizeof *s);
    conn_init(&s->c);
    return s;
}

static int bitrate_supported(uint32_t bitrate)
{
    switch (bitrate) {
    case 1000000: case 500000: case 250000: case 125000: case 100000: case 50000: case 20000:
        return 1;
    }
    return 0;
}

EXPORT int canConnection_canHardwareConnect(struct conn *c, uint8_t port, uint32_t bitrate)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    int status, handle;
    pthread_mutex_lock(&objLock);
    if (c->port >= 0)
        status = CANOPEN_ERROR_HW_CONNECTED;
    else if (adapter < 1 || adapter > 9)
        status = CANOPEN_ERROR_HW_UNDEFINED;
    else if (!bitrate_supported(bitrate))
        status = CANOPEN_UNSUPPORTED_BITRATE;
    else if ((status = canPortOpen(port, &handle)) == CANOPEN_OK) {
        canPortBitrateSet(handle, (int)bitrate);
        canPortGoBusOn(handle);
        c->port = (int8_t)handle;
        c->bitrate = bitrate;
    } else if (status != CANOPEN_OUT_OF_CAN_INTERFACES)
        status = CANOPEN_CAN_LAYER_FAILED;
    pthread_mutex_unlock(&objLock);
    return status;
}
ALIAS(CanMonitor_NET_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(ClientSDO_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(ServerSDO_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(EmcyServer_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(ReceivePDO_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(SyncServer_canHardwareConnect, canConnection_canHardwareConnect);
ALIAS(ek, canConnection_canHardwareConnect);
ALIAS(dw, canConnection_canHardwareConnect);
ALIAS(dq, canConnection_canHardwareConnect);
ALIAS(dd, canConnection_canHardwareConnect);

EXPORT int canConnection_canHardwareDisconnect(struct conn *c)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    int status = CANOPEN_ERROR_HW_NOT_CONNECTED;
    pthread_mutex_lock(&objLock);
    if (c->port >= 0) {
        canPortGoBusOff(c->port);
        canPortClose(c->port);
        c->port = -1;
        status = CANOPEN_OK;
    }
    pthread_mutex_unlock(&objLock);
    return status;
}
ALIAS(gt, canConnection_canHardwareDisconnect);

EXPORT int canConnection_canDispatcherPerformance(struct conn *c, int sleepIdle, int sleepBusy)
{
    if (c == NULL || sleepIdle < 0 || sleepBusy < 0)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    c->sleepIdle = sleepIdle;
    c->sleepBusy = sleepBusy;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}
ALIAS(gs, canConnection_canDispatcherPerformance);

EXPORT int canConnection_canOpenFilter(struct conn *c)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    c->filterOpen = 1;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}

EXPORT int canConnection_canSetNodeIDFilter(struct conn *c, uint32_t cobid)
{
    if (c == NULL || cobid > 0x7FF)
        return CANOPEN_ARG_ERROR;
    int status = CANOPEN_OK;
    pthread_mutex_lock(&objLock);
    if (c->filters == NULL && (c->filters = calloc(MAX_FILTERS, sizeof *c->filters)) == NULL)
        status = CANOPEN_OUT_OF_MEM;
    else {
        int i = 0;
        while (i < c->nfilters && c->filters[i] != cobid)
            i++;
        if (i == MAX_FILTERS)
            status = CANOPEN_OUT_OF_MEM;
        else if (i == c->nfilters)
            c->filters[c->nfilters++] = cobid;
    }
    pthread_mutex_unlock(&objLock);
    return status;
}

EXPORT int canConnection_canCloseFilter(struct conn *c)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    c->filterOpen = 0;
    c->nfilters = 0;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}

static void conn_destroy(struct conn *c)
{
    if (c == NULL)
        return;
    canConnection_canHardwareDisconnect(c);
    free(c->filters);
    c->filters = NULL;
}
ALIAS(canMonitor_destructor, conn_destroy);
ALIAS(ClientSDO_destructor, conn_destroy);
ALIAS(ServerSDO_destructor, conn_destroy);
ALIAS(EmcyClient_destructor, conn_destroy);
ALIAS(EmcyServer_destructor, conn_destroy);
ALIAS(ReceivePDO_destructor, conn_destroy);
ALIAS(SyncServer_destructor, conn_destroy);
ALIAS(el, conn_destroy);
ALIAS(dx, conn_destroy);
ALIAS(dr, conn_destroy);
ALIAS(de, conn_destroy);

/* Sets an object's own node id, or the remote node of an SDO client. */
static int set_node(struct conn *c, uint8_t node)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    if (node < 1 || node > 127)
        return CANOPEN_NODE_ID_OUT_OF_RANGE;
    pthread_mutex_lock(&objLock);
    c->node = node;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}
ALIAS(ClientSDO_connect, set_node);
ALIAS(ServerSDO_nodeSetId, set_node);
ALIAS(EmcyClient_nodeSetId, set_node);
ALIAS(ReceivePDO_setNodeID, set_node);
ALIAS(dv, set_node);

/* Puts one frame on the bus; objLock is held. */
static int write_frame(struct conn *c, uint32_t id, const uint8_t *data, uint8_t dlc, uint32_t flags)
{
    if (c->port < 0)
        return CANOPEN_ERROR_HW_NOT_CONNECTED;
    return canPortWrite(c->port, (int)id, data, dlc, flags);
}

static int send_frame(struct conn *c, uint32_t id, const uint8_t *data, uint8_t dlc, uint32_t flags)
{
    if (c == NULL)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    int status = write_frame(c, id, data, dlc, flags);
    pthread_mutex_unlock(&objLock);
    return status;
}

/* ---- SDO client ---- */

EXPORT void ClientSDO_setNodeResponseTimeout(struct client_sdo *s, uint32_t ms) { if (s) s->responseTimeout = ms; }
EXPORT void ClientSDO_setReadObjectTimeout(struct client_sdo *s, uint32_t ms) { if (s) s->readTimeout = ms; }
EXPORT void ClientSDO_setWriteObjectTimeout(struct client_sdo *s, uint32_t ms) { if (s) s->writeTimeout = ms; }
EXPORT _Bool ClientSDO_isObjectReadResultCallbackEnabled(struct client_sdo *s) { return s && s->readCallback; }
EXPORT _Bool ClientSDO_isObjectWriteResultCallbackEnabled(struct client_sdo *s) { return s && s->writeCallback; }

EXPORT int ClientSDO_unregisterObjectReadWriteResultCallbacks(struct client_sdo *s)
{
    if (s == NULL)
        return CANOPEN_ARG_ERROR;
    s->readCallback = s->writeCallback = 0;
    return CANOPEN_OK;
}

/* ---- SYNC and PDO ---- */

EXPORT int SyncServer_setCobid(struct sync_server *s, uint32_t cobid)
{
    if (s == NULL || cobid > 0x7FF)
        return CANOPEN_ARG_ERROR;
    s->cobid = cobid;
    return CANOPEN_OK;
}

EXPORT int SyncProducer_setSyncCOBID(struct periodic *p, uint32_t cobid)
{
    if (p == NULL || cobid > 0x7FF)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    p->cobid = cobid;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}

EXPORT int PeriodicTransmitter_setTransmissionPeriodTime(struct periodic *p, uint32_t ms)
{
    if (p == NULL || ms == 0)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    p->period = ms;
    pthread_mutex_unlock(&objLock);
    return CANOPEN_OK;
}

/* Sends the object's frame every period while it is running and connected. */
static void *periodic_run(void *arg)
{
    struct periodic *p = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    pthread_mutex_lock(&objLock);
    unsigned generation = p->generation;
    while (p->running && p->generation == generation) {
        next.tv_sec += p->period / 1000;
        next.tv_nsec += (long)(p->period % 1000) * 1000000L;
        if (next.tv_nsec >= 1000000000L) {
            next.tv_sec++;
            next.tv_nsec -= 1000000000L;
        }
        while (p->running && p->generation == generation
               && pthread_cond_timedwait(&p->wake, &objLock, &next) != ETIMEDOUT)
            ;
        if (p->running && p->generation == generation)
            write_frame(&p->c, p->cobid, NULL, 0, 0);
    }
    pthread_mutex_unlock(&objLock);
    return NULL;
}

EXPORT int PeriodicTransmitter_startPeriodicTransmission(struct periodic *p, _Bool enabled)
{
    if (p == NULL)
        return CANOPEN_ARG_ERROR;
    int status = CANOPEN_OK;
    pthread_mutex_lock(&objLock);
    if (enabled) {
        if (p->c.port < 0)
            status = CANOPEN_ERROR_HW_NOT_CONNECTED;
        else if (p->period == 0)
            status = CANOPEN_ARG_ERROR;
        else if (!p->running) {
            p->running = 1;
            p->generation++;
            if (pthread_create(&p->thread, NULL, periodic_run, p) != 0) {
                p->running = 0;
                status = CANOPEN_OUT_OF_MEM;
            }
        }
        pthread_mutex_unlock(&objLock);
        return status;
    }
    int wasRunning = p->running;
    pthread_t thread = p->thread;
    p->running = 0;
    pthread_cond_signal(&p->wake);
    pthread_mutex_unlock(&objLock);
    if (wasRunning)
        pthread_join(thread, NULL);
    return status;
}
ALIAS(TransmitPDO_periodicTransmission, PeriodicTransmitter_startPeriodicTransmission);

static void periodic_destroy(struct periodic *p)
{
    if (p == NULL)
        return;
    PeriodicTransmitter_startPeriodicTransmission(p, 0);
    conn_destroy(&p->c);
    pthread_cond_destroy(&p->wake);
}
ALIAS(SyncProducer_destructor, periodic_destroy);
ALIAS(TransmitPDO_destructor, periodic_destroy);

EXPORT int TransmitPDO_transmit(struct periodic *p)
{
    if (p == NULL)
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    int status = write_frame(&p->c, p->cobid, NULL, 0, 0);
    pthread_mutex_unlock(&objLock);
    return status;
}

EXPORT int ReceivePDO_requestPDO(struct conn *c, uint32_t cobid, uint8_t dlc)
{
    static const uint8_t none[8];
    if (cobid > 0x7FF || dlc > 8)
        return CANOPEN_ARG_ERROR;
    return send_frame(c, cobid, none, dlc, CAN_MSG_RTR_FLAG);
}

/* ---- NMT master ---- */

static int nmt_command(struct conn *c, uint8_t command, uint8_t node)
{
    if (node > 127)             /* 0 addresses every node */
        return CANOPEN_NODE_ID_OUT_OF_RANGE;
    const uint8_t data[2] = { command, node };
    return send_frame(c, 0x000, data, 2, 0);
}

EXPORT int ej(struct conn *c, uint8_t node) { return nmt_command(c, 0x01, node); }
EXPORT int ei(struct conn *c, uint8_t node) { return nmt_command(c, 0x02, node); }
EXPORT int eh(struct conn *c, uint8_t node) { return nmt_command(c, 0x80, node); }
EXPORT int eg(struct conn *c, uint8_t node) { return nmt_command(c, 0x81, node); }
EXPORT int ef(struct conn *c, uint8_t node) { return nmt_command(c, 0x82, node); }

/* Starts (ms > 0) or stops (ms = 0) watching a node; the table is the master's guard or
   heartbeat times. */
static int monitor(struct nmt_master *m, uint32_t *table, uint8_t node, uint32_t ms)
{
    if (node < 1 || node > 127)
        return CANOPEN_NODE_ID_OUT_OF_RANGE;
    int status = CANOPEN_OK;
    pthread_mutex_lock(&objLock);
    if (m->c.port < 0)
        status = CANOPEN_ERROR_HW_NOT_CONNECTED;
    else
        table[node] = ms;
    pthread_mutex_unlock(&objLock);
    return status;
}

EXPORT int ee(struct nmt_master *m, uint8_t node, uint32_t ms)
{
    return m == NULL || ms == 0 ? CANOPEN_ARG_ERROR : monitor(m, m->guardTime, node, ms);
}

EXPORT int ed(struct nmt_master *m, uint8_t node)
{
    return m == NULL ? CANOPEN_ARG_ERROR : monitor(m, m->guardTime, node, 0);
}

EXPORT int ec(struct nmt_master *m, uint8_t node, uint32_t ms)
{
    return m == NULL || ms == 0 ? CANOPEN_ARG_ERROR : monitor(m, m->heartbeatTime, node, ms);
}

EXPORT int eb(struct nmt_master *m, uint8_t node)
{
    return m == NULL ? CANOPEN_ARG_ERROR : monitor(m, m->heartbeatTime, node, 0);
}

/* ---- NMT slave ---- */

/* Takes the state (0 boot-up, 4 stopped, 5 operational, 127 pre-operational) and sends it as
   the node's heartbeat. */
EXPORT int du(struct nmt_slave *s, uint8_t state)
{
    if (s == NULL || (state != 0 && state != 4 && state != 5 && state != 127))
        return CANOPEN_ARG_ERROR;
    pthread_mutex_lock(&objLock);
    int status = s->c.node == 0 ? CANOPEN_NODE_ID_OUT_OF_RANGE
                                : write_frame(&s->c, 0x700u + s->c.node, &state, 1, 0);
    if (status == CANOPEN_OK)
        s->state = state;
    pthread_mutex_unlock(&objLock);
    return status;
}

/* ---- LSS ---- */

/* An LSS master request: command specifier, then the value's first n bytes, low byte first. */
static int lss_request(struct conn *c, uint8_t command, uint32_t value, int n)
{
    uint8_t data[8] = { command };
    for (int i = 0; i < n; i++)
        data[1 + i] = (uint8_t)(value >> (8 * i));
    return send_frame(c, LSS_MASTER_ID, data, 8, 0);
}

EXPORT int dp(struct conn *c, uint8_t mode)
{
    return mode > 1 ? CANOPEN_ARG_ERROR : lss_request(c, 0x04, mode, 1);
}

EXPORT int dn(struct conn *c, uint32_t vendorId) { return lss_request(c, 0x40, vendorId, 4); }
EXPORT int dm(struct conn *c, uint32_t productCode) { return lss_request(c, 0x41, productCode, 4); }
EXPORT int dl(struct conn *c, uint32_t revisionNumber) { return lss_request(c, 0x42, revisionNumber, 4); }
EXPORT int dk(struct conn *c, uint32_t serialNumber) { return lss_request(c, 0x43, serialNumber, 4); }
EXPORT int dh(struct conn *c, uint16_t switchDelay) { return lss_request(c, 0x15, switchDelay, 2); }

EXPORT void dc(struct lss_slave *s, uint32_t vendorId, uint32_t productCode, uint32_t revisionNumber,
               uint32_t serialNumber)
{
    if (s == NULL)
        return;
    pthread_mutex_lock(&objLock);
    s->vendorId = vendorId;
    s->productCode = productCode;
    s->revisionNumber = revisionNumber;
    s->serialNumber = serialNumber;
    pthread_mutex_unlock(&objLock);
}
