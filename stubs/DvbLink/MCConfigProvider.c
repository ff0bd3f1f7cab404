/* Stand-in for DVBLink's MCConfigProvider.dll (the DVBLink server's
 * configuration interface), with just the functions DvbLinkConfig.cs calls.
 * It reads the file named by the environment variable DVBLINK_DATA_FILE,
 * anew on each call. No file: the server is not running.
 * Data format, one item a line (other lines are ignored):
 *   tuner|<name>|<satellite name>|<alive 1/0>
 *   channel|<name>|<number>|<type>|<frequency kHz>   (of the tuner above)
 * Strings go out as NUL-terminated UTF-16, buf_size in characters.
 * Channel functions take the index among the alive tuners. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXT 16
#define MAXC 64
#define LEN 128

typedef struct { char name[LEN]; int number, type, freq; } Channel;
typedef struct { char name[LEN], sat[LEN]; int alive, nch; Channel ch[MAXC]; } Tuner;

static Tuner tuners[MAXT];
static int ntuners;
static int defaultRecorder;

static void field(char **p, char *out)
{
    char *bar = strchr(*p, '|');
    size_t n = bar ? (size_t)(bar - *p) : strlen(*p);
    snprintf(out, LEN, "%.*s", (int)n, *p);
    *p = bar ? bar + 1 : *p + n;
}

static int load(void) /* 1 when the data file was read */
{
    const char *path = getenv("DVBLINK_DATA_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024], v[LEN], *p;
    Tuner *t = NULL;
    ntuners = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        p = line;
        field(&p, v);
        if (!strcmp(v, "tuner") && ntuners < MAXT) {
            t = &tuners[ntuners++];
            field(&p, t->name); field(&p, t->sat);
            field(&p, v); t->alive = atoi(v);
            t->nch = 0;
        } else if (!strcmp(v, "channel") && t && t->nch < MAXC) {
            Channel *c = &t->ch[t->nch++];
            field(&p, c->name);
            field(&p, v); c->number = atoi(v);
            field(&p, v); c->type = atoi(v);
            field(&p, v); c->freq = atoi(v);
        }
    }
    fclose(f);
    return 1;
}

static Tuner *tuner(int n) { load(); return n >= 0 && n < ntuners ? &tuners[n] : NULL; }

static Tuner *aliveTuner(int n)
{
    load();
    for (int i = 0; i < ntuners; i++)
        if (tuners[i].alive && n-- == 0) return &tuners[i];
    return NULL;
}

static Channel *channel(int nSat, int nCh)
{
    Tuner *t = aliveTuner(nSat);
    return t && nCh >= 0 && nCh < t->nch ? &t->ch[nCh] : NULL;
}

/* UTF-8 in, UTF-16 out (BMP only); returns 0, or -1 when s is NULL. */
static int put(const char *s, uint16_t *buf, int size)
{
    const unsigned char *u = (const unsigned char *)(s ? s : "");
    int n = 0;
    if (size <= 0) return -1;
    while (*u && n < size - 1) {
        unsigned c = *u++;
        if (c >= 0xE0 && u[0] && u[1]) { c = (c & 15) << 12 | (u[0] & 63) << 6 | (u[1] & 63); u += 2; }
        else if (c >= 0xC0 && u[0]) { c = (c & 31) << 6 | (u[0] & 63); u++; }
        buf[n++] = (uint16_t)c;
    }
    buf[n] = 0;
    return s ? 0 : -1;
}

int getTunerCount(void) { load(); return ntuners; }

int getAliveTunerCount(void)
{
    int n = 0;
    load();
    for (int i = 0; i < ntuners; i++) n += tuners[i].alive != 0;
    return n;
}

int getTunerName(int n, uint16_t *buf, int size)
{
    Tuner *t = tuner(n);
    return put(t ? t->name : NULL, buf, size);
}

int getSatelliteName(int n, uint16_t *buf, int size)
{
    Tuner *t = tuner(n);
    return put(t ? t->sat : NULL, buf, size);
}

int getAliveTunerName(int n, uint16_t *buf, int size)
{
    Tuner *t = aliveTuner(n);
    return put(t ? t->name : NULL, buf, size);
}

int getChannelCount(int nSat) { Tuner *t = aliveTuner(nSat); return t ? t->nch : 0; }

int getChannelName(int nSat, int nCh, uint16_t *buf, int size)
{
    Channel *c = channel(nSat, nCh);
    return put(c ? c->name : NULL, buf, size);
}

int getChannelNumber(int nSat, int nCh) { Channel *c = channel(nSat, nCh); return c ? c->number : -1; }
int getChannelType(int nSat, int nCh) { Channel *c = channel(nSat, nCh); return c ? c->type : -1; }
int getChannelFreq(int nSat, int nCh) { Channel *c = channel(nSat, nCh); return c ? c->freq : 0; }

/* The data file's bytes; 0 when it cannot be read, -1 (and *size set) when buf is too small. */
int GetChannelConfiguration(unsigned char *buf, int *size)
{
    const char *path = getenv("DVBLINK_DATA_FILE");
    FILE *f = path ? fopen(path, "rb") : NULL;
    long n;
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    if (n > *size) { *size = (int)n; fclose(f); return -1; }
    n = (long)fread(buf, 1, (size_t)n, f);
    fclose(f);
    return (int)n;
}

int IsDefaultRecorder(void) { return defaultRecorder; }

int SetDefaultRecorder(int reset) { defaultRecorder = reset == 0; return 0; }
