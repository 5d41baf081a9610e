/*
 * Stand-in for the host, not a real driver: kernel32.dll's serial calls and ftspclib.dll can't
 * be had off Windows, so this small library takes their place (src/FTSPCControl.dll.config maps
 * both names to it). It exports only what WinCommAPI and FTSPCControl import. Its device is a
 * virtual null-modem cable: ports come in pairs, both ends in this process, named by the
 * environment variable SPC_NULL_MODEM (default "COM1=COM2 COM3=COM4"). Bytes written on one end
 * land in the other end's input queue; DTR drives the other end's DSR, DCD and RING, RTS its CTS.
 * Every call completes at once (no ERROR_IO_PENDING); a failing call sets the thread's last error
 * and errno to the Win32 code.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define MAXDWORD 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define EV_RXCHAR 0x1
#define EV_RXFLAG 0x2
#define EV_TXEMPTY 0x4
#define EV_CTS 0x8
#define EV_DSR 0x10
#define EV_RLSD 0x20
#define EV_BREAK 0x40
#define EV_ERR 0x80
#define EV_RING 0x100

#define CE_OVERRUN 0x2
#define CE_RXPARITY 0x4
#define CE_FRAME 0x8
#define CE_BREAK 0x10

#define MS_CTS_ON 0x10
#define MS_DSR_ON 0x20
#define MS_RING_ON 0x40
#define MS_RLSD_ON 0x80

/* DCB flag bits at Win32's positions. */
#define F_OUTX_CTS 0x4
#define F_OUTX_DSR 0x8
#define F_DTR_SHIFT 4
#define F_OUTX 0x100
#define F_INX 0x200
#define F_NULL 0x800
#define F_RTS_SHIFT 12

#define IOCTL_SERIAL_GET_DTRRTS 0x001B0078
#define QUEUE_SIZE 4096
#define MAX_PORTS 32
#define MAX_EVENTS 256

typedef struct {
    DWORD DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
    DWORD WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    DWORD Flags, cbInQue, cbOutQue;
} COMSTAT;

typedef struct {
    uintptr_t Internal, InternalHigh;
    DWORD Offset, OffsetHigh;
    HANDLE hEvent;
} OVERLAPPED;

struct port {
    char name[32];
    int peer;
    HANDLE h;               /* NULL while closed */
    DCB dcb;
    COMMTIMEOUTS timeouts;
    DWORD mask, events, errors;
    unsigned mask_changes, aborts;
    int dtr, rts;
    unsigned char queue[QUEUE_SIZE];
    DWORD queued;
};

struct event {
    HANDLE h;               /* NULL while free */
    int manual, set;
};

static struct port ports[MAX_PORTS];
static int port_count = -1;
static struct event events[MAX_EVENTS];
static uintptr_t next_handle = 0x100;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static __thread DWORD last_error;

static BOOL fail(DWORD code)
{
    last_error = code;
    errno = (int)code;
    return 0;
}

static int add_port(const char *name)
{
    struct port *p = &ports[port_count];
    snprintf(p->name, sizeof p->name, "%s", name);
    return port_count++;
}

/* Reads the pair table once; called with the lock held. */
static void load_pairs(void)
{
    char table[1024], *save, *pair;
    const char *env = getenv("SPC_NULL_MODEM");
    if (port_count >= 0)
        return;
    port_count = 0;
    snprintf(table, sizeof table, "%s", env ? env : "COM1=COM2 COM3=COM4");
    for (pair = strtok_r(table, " ", &save); pair && port_count + 2 <= MAX_PORTS;
         pair = strtok_r(NULL, " ", &save)) {
        char *other = strchr(pair, '=');
        if (!other)
            continue;
        *other++ = 0;
        int a = add_port(pair), b = add_port(other);
        ports[a].peer = b;
        ports[b].peer = a;
    }
}

static struct port *find_port(const char *name)
{
    load_pairs();
    for (int i = 0; i < port_count; i++)
        if (!strcasecmp(ports[i].name, name))
            return &ports[i];
    return NULL;
}

static struct port *port_of(HANDLE h)
{
    for (int i = 0; h && i < port_count; i++)
        if (ports[i].h == h)
            return &ports[i];
    return NULL;
}

static struct event *event_of(HANDLE h)
{
    for (int i = 0; h && i < MAX_EVENTS; i++)
        if (events[i].h == h)
            return &events[i];
    return NULL;
}

static void raise_events(struct port *p, DWORD ev)
{
    p->events |= ev & p->mask;
    pthread_cond_broadcast(&changed);
}

/* DTR drives the other end's DSR, DCD and RING; RTS drives its CTS. */
static void set_lines(struct port *p, int dtr, int rts)
{
    struct port *q = &ports[p->peer];
    DWORD ev = (dtr != p->dtr ? EV_DSR | EV_RLSD | EV_RING : 0) | (rts != p->rts ? EV_CTS : 0);
    p->dtr = dtr;
    p->rts = rts;
    if (q->h)
        raise_events(q, ev);
}

static void set_event(HANDLE h)
{
    struct event *e = event_of(h);
    if (e) {
        e->set = 1;
        pthread_cond_broadcast(&changed);
    }
}

static void complete(OVERLAPPED *ov, DWORD count)
{
    if (ov) {
        ov->InternalHigh = count;
        set_event(ov->hEvent);
    }
}

static uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Waits for a change until the deadline (0: none); returns 0 once the deadline has passed. */
static int wait_change(uint64_t deadline)
{
    struct timespec ts;
    if (!deadline) {
        pthread_cond_wait(&changed, &lock);
        return 1;
    }
    if (now_ms() >= deadline)
        return 0;
    ts.tv_sec = deadline / 1000;
    ts.tv_nsec = (deadline % 1000) * 1000000;
    pthread_cond_timedwait(&changed, &lock, &ts);
    return 1;
}

/* Looks the port up under the lock; on failure unlocks and sets ERROR_INVALID_HANDLE. */
static struct port *enter(HANDLE h)
{
    pthread_mutex_lock(&lock);
    struct port *p = port_of(h);
    if (!p) {
        pthread_mutex_unlock(&lock);
        fail(ERROR_INVALID_HANDLE);
    }
    return p;
}

static BOOL leave(BOOL result)
{
    pthread_mutex_unlock(&lock);
    return result;
}

/* Puts the bytes into the receiver's queue with the errors a real line would show. */
static void deliver(struct port *from, struct port *to, const unsigned char *data, DWORD count)
{
    DWORD ev = EV_RXCHAR, err = 0;
    if (from->dcb.BaudRate != to->dcb.BaudRate || from->dcb.ByteSize != to->dcb.ByteSize ||
        from->dcb.StopBits != to->dcb.StopBits)
        err |= CE_FRAME;
    else if (from->dcb.Parity != to->dcb.Parity)
        err |= CE_RXPARITY;
    for (DWORD i = 0; i < count; i++) {
        if (!data[i] && (to->dcb.Flags & F_NULL))
            continue;
        if (data[i] == (unsigned char)to->dcb.EvtChar)
            ev |= EV_RXFLAG;
        if (to->queued < QUEUE_SIZE)
            to->queue[to->queued++] = data[i];
        else
            err |= CE_OVERRUN;
    }
    if (err) {
        to->errors |= err;
        ev |= EV_ERR;
    }
    raise_events(to, ev);
}

HANDLE CreateFileA(const char *name, DWORD access, DWORD share, void *security, DWORD disposition,
                   DWORD flags, HANDLE template_file)
{
    struct port *p;
    HANDLE h = INVALID_HANDLE_VALUE;
    if (!strncmp(name, "\\\\.\\", 4))
        name += 4;
    pthread_mutex_lock(&lock);
    p = find_port(name);
    if (!p)
        fail(ERROR_FILE_NOT_FOUND);
    else if (p->h)
        fail(ERROR_ACCESS_DENIED);
    else {
        h = p->h = (HANDLE)next_handle++;
        memset(&p->dcb, 0, sizeof p->dcb);
        p->dcb.DCBlength = sizeof p->dcb;
        p->dcb.BaudRate = 9600;
        p->dcb.Flags = 1 | 1 << F_DTR_SHIFT | 1 << F_RTS_SHIFT;
        p->dcb.ByteSize = 8;
        p->dcb.XonChar = 0x11;
        p->dcb.XoffChar = 0x13;
        memset(&p->timeouts, 0, sizeof p->timeouts);
        p->mask = p->events = p->errors = p->queued = 0;
        set_lines(p, 1, 1);
    }
    leave(1);
    return h;
}

BOOL CloseHandle(HANDLE h)
{
    struct port *p;
    struct event *e = NULL;
    pthread_mutex_lock(&lock);
    if ((p = port_of(h))) {
        set_lines(p, 0, 0);
        p->h = NULL;
        p->queued = 0;
        pthread_cond_broadcast(&changed);
    } else if ((e = event_of(h)))
        e->h = NULL;
    else
        fail(ERROR_INVALID_HANDLE);
    return leave(p || e);
}

BOOL WriteFile(HANDLE h, const void *data, DWORD count, DWORD *written, OVERLAPPED *ov)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    if (ports[p->peer].h)
        deliver(p, &ports[p->peer], data, count);
    raise_events(p, EV_TXEMPTY);
    if (written)
        *written = count;
    complete(ov, count);
    return leave(1);
}

/* Follows COMMTIMEOUTS; PurgeComm's abort, CancelIo and CloseHandle end a waiting read. */
BOOL ReadFile(HANDLE h, void *data, DWORD count, DWORD *read, OVERLAPPED *ov)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    COMMTIMEOUTS t = p->timeouts;
    unsigned aborts = p->aborts;
    int at_once = t.ReadIntervalTimeout == MAXDWORD && !t.ReadTotalTimeoutMultiplier &&
                  !t.ReadTotalTimeoutConstant;
    uint64_t total = (uint64_t)t.ReadTotalTimeoutMultiplier * count + t.ReadTotalTimeoutConstant;
    uint64_t end = total ? now_ms() + total : 0, last = 0;
    DWORD got = 0;
    for (;;) {
        DWORD take = p->queued < count - got ? p->queued : count - got;
        if (take) {
            memcpy((char *)data + got, p->queue, take);
            memmove(p->queue, p->queue + take, p->queued - take);
            p->queued -= take;
            got += take;
            last = now_ms();
        }
        if (got == count || at_once || p->h != h || p->aborts != aborts)
            break;
        uint64_t until = end;
        if (got && t.ReadIntervalTimeout && t.ReadIntervalTimeout != MAXDWORD &&
            (!until || last + t.ReadIntervalTimeout < until))
            until = last + t.ReadIntervalTimeout;
        if (!wait_change(until))
            break;
    }
    if (read)
        *read = got;
    complete(ov, got);
    return leave(1);
}

BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *ov, DWORD *count, BOOL wait)
{
    if (!enter(h))
        return 0;
    *count = (DWORD)ov->InternalHigh;
    return leave(1);
}

BOOL GetCommState(HANDLE h, DCB *dcb)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    *dcb = p->dcb;
    return leave(1);
}

BOOL SetCommState(HANDLE h, const DCB *dcb)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    if (!dcb->BaudRate || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 ||
        dcb->StopBits > 2 || dcb->XonChar == dcb->XoffChar)
        return leave(fail(ERROR_INVALID_PARAMETER));
    p->dcb = *dcb;
    set_lines(p, (dcb->Flags >> F_DTR_SHIFT & 3) != 0, (dcb->Flags >> F_RTS_SHIFT & 3) != 0);
    return leave(1);
}

/* Reads "baud,parity,data,stop[,x|p]"; only those fields change. */
BOOL BuildCommDCBA(const char *def, DCB *dcb)
{
    char text[64], *save, *end;
    char *baud, *parity, *data, *stop, *flow, *rest;
    const char *parities = "noems";
    snprintf(text, sizeof text, "%s", def);
    baud = strtok_r(text, ",", &save);
    parity = strtok_r(NULL, ",", &save);
    data = strtok_r(NULL, ",", &save);
    stop = strtok_r(NULL, ",", &save);
    flow = strtok_r(NULL, ",", &save);
    rest = strtok_r(NULL, ",", &save);
    unsigned long rate = baud ? strtoul(baud, &end, 10) : 0;
    if (!rate || *end || baud[0] == '-' || rate > MAXDWORD || strlen(parity ? parity : "") != 1 ||
        !strchr(parities, parity[0] | 0x20) || !data || strlen(data) != 1 || data[0] < '5' ||
        data[0] > '8' || !stop || (strcmp(stop, "1") && strcmp(stop, "1.5") && strcmp(stop, "2")) ||
        (flow && strcasecmp(flow, "x") && strcasecmp(flow, "p")) || rest || strlen(def) >= sizeof text)
        return fail(ERROR_INVALID_PARAMETER);
    dcb->BaudRate = (DWORD)rate;
    dcb->Parity = (uint8_t)(strchr(parities, parity[0] | 0x20) - parities);
    dcb->ByteSize = (uint8_t)(data[0] - '0');
    dcb->StopBits = !strcmp(stop, "1") ? 0 : !strcmp(stop, "1.5") ? 1 : 2;
    if (flow) {
        int x = (flow[0] | 0x20) == 'x';
        dcb->Flags &= ~(DWORD)(F_OUTX | F_INX | F_OUTX_CTS | F_OUTX_DSR | 3 << F_DTR_SHIFT | 3 << F_RTS_SHIFT);
        dcb->Flags |= x ? F_OUTX | F_INX | 1 << F_DTR_SHIFT | 1 << F_RTS_SHIFT
                        : F_OUTX_CTS | F_OUTX_DSR | 2 << F_DTR_SHIFT | 2 << F_RTS_SHIFT;
    }
    return 1;
}

BOOL GetCommTimeouts(HANDLE h, COMMTIMEOUTS *timeouts)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    *timeouts = p->timeouts;
    return leave(1);
}

BOOL SetCommTimeouts(HANDLE h, const COMMTIMEOUTS *timeouts)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    p->timeouts = *timeouts;
    return leave(1);
}

BOOL SetCommMask(HANDLE h, DWORD mask)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    p->mask = mask;
    p->events &= mask;
    p->mask_changes++;
    pthread_cond_broadcast(&changed);
    return leave(1);
}

/* Completes without going pending: returns and clears the pending events, 0 when the mask
 * changes, and fails with ERROR_INVALID_HANDLE once the handle is closed. */
BOOL WaitCommEvent(HANDLE h, DWORD *mask, void *ov)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    unsigned changes = p->mask_changes;
    while (p->h == h && !p->events && p->mask_changes == changes)
        wait_change(0);
    if (p->h != h)
        return leave(fail(ERROR_INVALID_HANDLE));
    *mask = p->events;
    p->events = 0;
    return leave(1);
}

BOOL ClearCommError(HANDLE h, DWORD *errors, COMSTAT *stat)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    if (errors)
        *errors = p->errors;
    p->errors = 0;
    if (stat) {
        stat->cbInQue = p->queued;
        stat->cbOutQue = 0;
    }
    return leave(1);
}

BOOL PurgeComm(HANDLE h, DWORD flags)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    if (flags & 2)
        p->aborts++;
    if (flags & 8)
        p->queued = 0;
    pthread_cond_broadcast(&changed);
    return leave(1);
}

BOOL CancelIo(HANDLE h)
{
    return PurgeComm(h, 2);
}

BOOL FlushFileBuffers(HANDLE h)
{
    return enter(h) ? leave(1) : 0;
}

BOOL EscapeCommFunction(HANDLE h, DWORD func)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    struct port *q = &ports[p->peer];
    switch (func) {
    case 3: set_lines(p, p->dtr, 1); break;
    case 4: set_lines(p, p->dtr, 0); break;
    case 5: set_lines(p, 1, p->rts); break;
    case 6: set_lines(p, 0, p->rts); break;
    case 8:
        if (q->h) {
            q->errors |= CE_BREAK;
            raise_events(q, EV_BREAK);
        }
        break;
    case 9: break;
    default: return leave(fail(ERROR_INVALID_PARAMETER));
    }
    return leave(1);
}

BOOL GetCommModemStatus(HANDLE h, DWORD *status)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    struct port *q = &ports[p->peer];
    *status = (q->rts ? MS_CTS_ON : 0) | (q->dtr ? MS_DSR_ON | MS_RING_ON | MS_RLSD_ON : 0);
    return leave(1);
}

BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD in_size, DWORD *out, DWORD out_size,
                     DWORD *returned, OVERLAPPED *ov)
{
    struct port *p = enter(h);
    if (!p)
        return 0;
    if (code != IOCTL_SERIAL_GET_DTRRTS || out_size < 4)
        return leave(fail(ERROR_INVALID_PARAMETER));
    *out = (p->dtr ? 1 : 0) | (p->rts ? 2 : 0);
    *returned = 4;
    return leave(1);
}

HANDLE CreateEventA(void *security, BOOL manual, BOOL initial, const char *name)
{
    HANDLE h = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_EVENTS && !h; i++)
        if (!events[i].h) {
            h = events[i].h = (HANDLE)next_handle++;
            events[i].manual = manual;
            events[i].set = initial;
        }
    if (!h)
        fail(ERROR_NOT_ENOUGH_MEMORY);
    leave(1);
    return h;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    DWORD result = WAIT_TIMEOUT;
    pthread_mutex_lock(&lock);
    struct event *e = event_of(h);
    uint64_t end = ms == MAXDWORD ? 0 : now_ms() + ms;
    while (e && e->h == h && !e->set && ms && wait_change(end))
        ;
    if (!e || e->h != h) {
        fail(ERROR_INVALID_HANDLE);
        result = WAIT_FAILED;
    } else if (e->set) {
        e->set = e->manual;
        result = 0;
    }
    leave(result != WAIT_FAILED);
    return result;
}

void *LocalAlloc(DWORD flags, size_t size)
{
    return (flags & 0x40) ? calloc(1, size) : malloc(size);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* Lists the port names, '\0'-separated with a final extra '\0'. */
DWORD QueryDosDeviceA(const char *name, char *buffer, DWORD size)
{
    DWORD need = 1, at = 0;
    pthread_mutex_lock(&lock);
    load_pairs();
    for (int i = 0; i < port_count; i++)
        need += strlen(ports[i].name) + 1;
    if (size < need)
        return leave(fail(ERROR_INSUFFICIENT_BUFFER));
    for (int i = 0; i < port_count; i++) {
        strcpy(buffer + at, ports[i].name);
        at += strlen(ports[i].name) + 1;
    }
    buffer[at] = 0;
    leave(1);
    return need;
}

void SetLastError(DWORD code)
{
    last_error = code;
}

DWORD GetLastError(void)
{
    return last_error;
}

/* ftspclib.dll: a description computed from the pair table; "" for an unknown name. */
void ftGetSerialFriendlyName(const char *name, char *description, DWORD size)
{
    pthread_mutex_lock(&lock);
    struct port *p = find_port(name);
    if (p)
        snprintf(description, size, "Null-modem %s (cable to %s)", p->name, ports[p->peer].name);
    else if (size)
        description[0] = 0;
    pthread_mutex_unlock(&lock);
}
