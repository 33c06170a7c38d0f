/* Stand-in for Windows winmm.dll (the sound card) for MelvaLia Viewer on Linux:
 * the waveOut and waveIn calls with WAVEHDR flags and real-time pacing, one thread per open handle.
 * Played PCM is appended to $MELVALIA_WINMM_OUT (default ./winmm-out.pcm, raw s16le).
 * Recorded PCM comes from $MELVALIA_WINMM_IN (raw s16le, looped), else a 440 Hz sine (amplitude 8000). */
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { NOERR = 0, ERR_BADDEVID = 2, ERR_INVALHANDLE = 5, ERR_NOMEM = 7, ERR_INVALPARAM = 11,
       ERR_BADFORMAT = 32, ERR_STILLPLAYING = 33, ERR_UNPREPARED = 34 };
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10, QMAX = 256 };

#pragma pack(push, 2)
typedef struct { uint16_t tag, ch; uint32_t rate, bps; uint16_t align, bits, cb; } FMT;
#pragma pack(pop)
typedef struct { char *data; uint32_t len, rec; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t res; } HDR;

typedef struct Dev {
    struct Dev *link;
    int in, fd, stop, started, active, head, n;
    FMT f;
    int64_t due;          /* monotonic ns at which the head buffer is finished */
    off_t insize, inoff;  /* capture file size / read position */
    double phase;
    HDR *q[QMAX];
    pthread_mutex_t m;
    pthread_cond_t cv;
    pthread_t th;
} Dev;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER, g_outlock = PTHREAD_MUTEX_INITIALIZER;
static Dev *g_devs;

static int64_t now_ns(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }
static uint32_t flags_get(HDR *h) { return __atomic_load_n(&h->flags, __ATOMIC_ACQUIRE); }
static void flags_set(HDR *h, uint32_t set, uint32_t clr) { __atomic_store_n(&h->flags, (flags_get(h) | set) & ~clr, __ATOMIC_RELEASE); }

static Dev *find(void *h, int in)
{
    Dev *d;
    pthread_mutex_lock(&g_lock);
    for (d = g_devs; d && (d != h || d->in != in); d = d->link) ;
    pthread_mutex_unlock(&g_lock);
    return d;
}

static void record(Dev *d, HDR *h)
{
    uint32_t got = 0;
    while (d->fd >= 0 && got < h->len) {
        size_t want = h->len - got;
        if ((off_t)want > d->insize - d->inoff) want = d->insize - d->inoff;
        ssize_t r = pread(d->fd, h->data + got, want, d->inoff);
        if (r <= 0) { close(d->fd); d->fd = -1; break; }   /* unreadable: fall back to the tone */
        got += r;
        if ((d->inoff += r) >= d->insize) d->inoff = 0;
    }
    for (uint32_t i = 0; got + 2 <= h->len; got += 2, i++) {   /* tone, phase continuous */
        int16_t v = (int16_t)lrint(8000 * sin(d->phase));
        memcpy(h->data + got, &v, 2);
        if ((i + 1) % d->f.ch == 0) d->phase = fmod(d->phase + 2 * M_PI * 440 / d->f.rate, 2 * M_PI);
    }
    h->rec = h->len;
}

static void *worker(void *arg)
{
    Dev *d = arg;
    pthread_mutex_lock(&d->m);
    while (!d->stop) {
        if (!d->n || (d->in && !d->started)) { pthread_cond_wait(&d->cv, &d->m); continue; }
        HDR *h = d->q[d->head];
        int64_t t = now_ns();
        if (!d->active) {   /* head buffer starts now, or right after the previous one */
            if (d->due < t) d->due = t;
            d->due += (int64_t)h->len * 1000000000 / d->f.bps;
            d->active = 1;
        }
        if (t < d->due) {
            struct timespec ts = { d->due / 1000000000, d->due % 1000000000 };
            pthread_cond_timedwait(&d->cv, &d->m, &ts);
            continue;
        }
        if (d->in) record(d, h);
        else if (d->fd >= 0) {
            pthread_mutex_lock(&g_outlock);
            for (uint32_t off = 0; off < h->len;) {
                ssize_t w = write(d->fd, h->data + off, h->len - off);
                if (w < 0 && errno == EINTR) continue;
                if (w <= 0) break;
                off += w;
            }
            pthread_mutex_unlock(&g_outlock);
        }
        flags_set(h, DONE, INQUEUE);
        d->head = (d->head + 1) % QMAX, d->n--, d->active = 0;
    }
    pthread_mutex_unlock(&d->m);
    return NULL;
}

static uint32_t dev_open(void **out, uint32_t dev, const FMT *f, uint32_t flags, int in)
{
    if (!out || !f) return ERR_INVALPARAM;
    if (dev != 0 && dev != 0xFFFFFFFFu) return ERR_BADDEVID;
    if (f->tag != 1 || !f->ch || !f->rate || !f->bps || !f->bits) return ERR_BADFORMAT;
    if (flags & 1) return NOERR;   /* WAVE_FORMAT_QUERY */
    Dev *d = calloc(1, sizeof *d);
    if (!d) return ERR_NOMEM;
    d->in = in;
    d->f = *f;
    const char *p = getenv(in ? "MELVALIA_WINMM_IN" : "MELVALIA_WINMM_OUT");
    if (in) {
        struct stat st;
        d->fd = p && *p ? open(p, O_RDONLY | O_CLOEXEC) : -1;
        if (d->fd >= 0 && (fstat(d->fd, &st) || (d->insize = st.st_size) <= 0)) { close(d->fd); d->fd = -1; }
    } else {
        if (!p || !*p) p = "winmm-out.pcm";
        if ((d->fd = open(p, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644)) < 0)
            fprintf(stderr, "winmm: cannot open %s: %s\n", p, strerror(errno));
    }
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    pthread_mutex_init(&d->m, NULL);
    if (pthread_create(&d->th, NULL, worker, d)) { if (d->fd >= 0) close(d->fd); free(d); return ERR_NOMEM; }
    pthread_mutex_lock(&g_lock);
    d->link = g_devs, g_devs = d, *out = d;
    pthread_mutex_unlock(&g_lock);
    return NOERR;
}

static uint32_t prepare(void *hd, HDR *h, uint32_t sz, int in, int un)
{
    Dev *d = find(hd, in);
    if (!d) return ERR_INVALHANDLE;
    if (!h || sz < sizeof(HDR)) return ERR_INVALPARAM;
    if (!un) flags_set(h, PREPARED, DONE);
    else if (flags_get(h) & INQUEUE) return ERR_STILLPLAYING;
    else flags_set(h, 0, PREPARED);
    return NOERR;
}

static uint32_t enqueue(void *hd, HDR *h, uint32_t sz, int in)
{
    Dev *d = find(hd, in);
    if (!d) return ERR_INVALHANDLE;
    if (!h || sz < sizeof(HDR) || !h->data) return ERR_INVALPARAM;
    if (!(flags_get(h) & PREPARED)) return ERR_UNPREPARED;
    if (flags_get(h) & INQUEUE) return ERR_STILLPLAYING;
    pthread_mutex_lock(&d->m);
    uint32_t r = d->n >= QMAX ? ERR_NOMEM : NOERR;
    if (!r) {
        if (in) h->rec = 0;
        flags_set(h, INQUEUE, DONE);
        d->q[(d->head + d->n++) % QMAX] = h;
        pthread_cond_broadcast(&d->cv);
    }
    pthread_mutex_unlock(&d->m);
    return r;
}

static uint32_t reset(void *hd, int in)
{
    Dev *d = find(hd, in);
    if (!d) return ERR_INVALHANDLE;
    pthread_mutex_lock(&d->m);
    for (; d->n; d->n--, d->head = (d->head + 1) % QMAX) {
        if (in) d->q[d->head]->rec = 0;
        flags_set(d->q[d->head], DONE, INQUEUE);
    }
    d->started = d->active = 0, d->due = 0;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->m);
    return NOERR;
}

static uint32_t dev_close(void *hd, int in)
{
    Dev *d = find(hd, in), **pp;
    if (!d) return ERR_INVALHANDLE;
    pthread_mutex_lock(&d->m);
    if (d->n) { pthread_mutex_unlock(&d->m); return ERR_STILLPLAYING; }
    d->stop = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->m);
    pthread_join(d->th, NULL);
    pthread_mutex_lock(&g_lock);
    for (pp = &g_devs; *pp != d; pp = &(*pp)->link) ;
    *pp = d->link;
    pthread_mutex_unlock(&g_lock);
    if (d->fd >= 0) close(d->fd);
    pthread_cond_destroy(&d->cv), pthread_mutex_destroy(&d->m), free(d);
    return NOERR;
}

uint32_t waveOutOpen(void **h, uint32_t dev, const FMT *f, uintptr_t cb, uintptr_t inst, uint32_t fl) { return dev_open(h, dev, f, fl, 0); }
uint32_t waveOutPrepareHeader(void *h, HDR *hdr, uint32_t sz) { return prepare(h, hdr, sz, 0, 0); }
uint32_t waveOutUnprepareHeader(void *h, HDR *hdr, uint32_t sz) { return prepare(h, hdr, sz, 0, 1); }
uint32_t waveOutWrite(void *h, HDR *hdr, uint32_t sz) { return enqueue(h, hdr, sz, 0); }
uint32_t waveOutReset(void *h) { return reset(h, 0); }
uint32_t waveOutClose(void *h) { return dev_close(h, 0); }

uint32_t waveInOpen(void **h, uint32_t dev, const FMT *f, uintptr_t cb, uintptr_t inst, uint32_t fl) { return dev_open(h, dev, f, fl, 1); }
uint32_t waveInPrepareHeader(void *h, HDR *hdr, uint32_t sz) { return prepare(h, hdr, sz, 1, 0); }
uint32_t waveInUnprepareHeader(void *h, HDR *hdr, uint32_t sz) { return prepare(h, hdr, sz, 1, 1); }
uint32_t waveInAddBuffer(void *h, HDR *hdr, uint32_t sz) { return enqueue(h, hdr, sz, 1); }
uint32_t waveInReset(void *h) { return reset(h, 1); }
uint32_t waveInClose(void *h) { return dev_close(h, 1); }
uint32_t waveInStart(void *h)
{
    Dev *d = find(h, 1);
    if (!d) return ERR_INVALHANDLE;
    pthread_mutex_lock(&d->m);
    d->started = 1;   /* waveInReset clears it again */
    pthread_cond_broadcast(&d->cv), pthread_mutex_unlock(&d->m);
    return NOERR;
}
