/* Stand-in for bgmcap.dll, the native Windows library through which AmbientMuter captures what the
 * Spotify desktop app plays. Here the program is any process of that executable name (such as a
 * copy of sleep named Spotify.exe); what it plays is the WAV file that BGMCAP_TRACK names, looped;
 * its session volume is kept in the file that BGMCAP_VOLUME_FILE names (spotify-session-volume in
 * the working folder when unset), as Windows keeps it across runs; BGMCAP_FREEZE=0 chooses the
 * Windows 10 mode, where the program can be paused but not held. */
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

#define E_NOTFOUND ((int)0x80070002)
#define E_BADDATA ((int)0x8007000D)

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_t thread;
static volatile int running, paused;
static int state, error, rate;
static unsigned pid, frozen;
static float *ring, *track;
static int cap, head, count, track_frames;
static double track_pos, track_step;
static long long last_sound = -1, held_at;
static int seams, last_gap, last_reason;

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* The state letter of a process from /proc, with its parent and name; 0 when it is gone. */
static char proc_state(unsigned p, unsigned *ppid, char *name, size_t n)
{
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%u/stat", p);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')'), st;
    unsigned pp;
    if (!open || !close || sscanf(close + 2, "%c %u", &st, &pp) != 2) return 0;
    if (ppid) *ppid = pp;
    if (name) snprintf(name, n, "%.*s", (int)(close - open - 1), open + 1);
    return st == 'Z' ? 0 : st;
}

static const char *volume_file(void)
{
    const char *p = getenv("BGMCAP_VOLUME_FILE");
    return p && *p ? p : "spotify-session-volume";
}

static float read_volume(void)
{
    float v = 1.f;
    FILE *f = fopen(volume_file(), "r");
    if (f) {
        if (fscanf(f, "%f", &v) != 1) v = 1.f;
        fclose(f);
    }
    return v;
}

static int write_volume(float v)
{
    FILE *f = fopen(volume_file(), "w");
    if (!f) return -1;
    fprintf(f, "%g\n", v);
    fclose(f);
    return 1;
}

/* Reads a PCM16 or float32 WAV into interleaved stereo; 0, or the error code. */
static int load_track(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return E_NOTFOUND;
    unsigned char h[16];
    uint32_t size, srate = 0;
    uint16_t fmt = 0, ch = 0, bits = 0;
    int result = E_BADDATA;
    if (fread(h, 1, 12, f) == 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "WAVE", 4))
        while (fread(h, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
            if (!memcmp(h, "fmt ", 4) && size >= 16 && fread(h, 1, 16, f) == 16) {
                memcpy(&fmt, h, 2); memcpy(&ch, h + 2, 2); memcpy(&srate, h + 4, 4); memcpy(&bits, h + 14, 2);
                fseek(f, size - 16, SEEK_CUR);
            } else if (!memcmp(h, "data", 4) && ch && ((fmt == 1 && bits == 16) || (fmt == 3 && bits == 32))) {
                unsigned char *raw = malloc(size);
                int frames = (int)(fread(raw, 1, size, f) / (bits / 8) / ch);
                track = malloc(sizeof(float) * 2 * (frames > 0 ? frames : 1));
                for (int i = 0; i < frames * 2; i++) {
                    int k = i / 2 * ch + (i % 2 < ch ? i % 2 : ch - 1);
                    track[i] = fmt == 3 ? ((float *)raw)[k] : ((int16_t *)raw)[k] / 32768.f;
                }
                free(raw);
                track_frames = frames;
                track_step = (double)srate / rate;
                result = frames > 0 ? 0 : E_BADDATA;
                break;
            } else fseek(f, size + (size & 1), SEEK_CUR);
        }
    fclose(f);
    return result;
}

/* Captures in real time what the program plays, times its session volume; nothing while it is
 * paused, stopped or gone. A full ring drops its oldest frames. */
static void *capture(void *arg)
{
    long long start = now_ms(), produced = 0;
    (void)arg;
    while (running) {
        usleep(10000);
        long long t = now_ms(), due = (t - start) * rate / 1000;
        int n = (int)(due - produced);
        char st = proc_state(pid, NULL, NULL, 0);
        produced = due;
        if (!st || st == 'T' || st == 't' || paused) continue;
        float vol = read_volume();
        pthread_mutex_lock(&mu);
        for (int i = 0; i < n; i++) {
            int k = (int)track_pos * 2, w = (head + count) % cap * 2;
            ring[w] = track[k] * vol;
            ring[w + 1] = track[k + 1] * vol;
            if (ring[w] != 0.f || ring[w + 1] != 0.f) last_sound = t;
            if (count < cap) count++; else head = (head + 1) % cap;
            track_pos += track_step;
            if (track_pos >= track_frames) track_pos -= track_frames;
        }
        pthread_mutex_unlock(&mu);
    }
    return NULL;
}

unsigned BC_FindRoot(const char16_t *exe)
{
    char name[64], comm[64], parent[64];
    size_t i = 0;
    for (; exe[i] && i + 1 < sizeof name; i++) name[i] = (char)exe[i];
    name[i] = 0;
    unsigned best = 0;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        unsigned p = (unsigned)strtoul(e->d_name, NULL, 10), pp = 0;
        if (!p || !proc_state(p, &pp, comm, sizeof comm) || strcasecmp(comm, name)) continue;
        /* A child of the program is not its root. */
        if (proc_state(pp, NULL, parent, sizeof parent) && !strcasecmp(parent, name)) continue;
        if (!best || p < best) best = p;
    }
    if (d) closedir(d);
    return best;
}

void BC_Stop(void)
{
    if (running) {
        running = 0;
        pthread_join(thread, NULL);
    }
    pthread_mutex_lock(&mu);
    free(ring); free(track);
    ring = track = NULL;
    count = head = state = 0;
    pthread_mutex_unlock(&mu);
}

int BC_Start(unsigned root, int sample_rate, int seconds)
{
    BC_Stop();
    pid = root;
    rate = sample_rate;
    cap = sample_rate * seconds;
    track_pos = 0;
    last_sound = -1;
    error = load_track(getenv("BGMCAP_TRACK"));
    if (error) {
        state = -1;
        return -1;
    }
    ring = malloc(sizeof(float) * 2 * cap);
    state = running = 1;
    pthread_create(&thread, NULL, capture, NULL);
    return 0;
}

int BC_State(void) { return state; }
int BC_Error(void) { return error; }

int BC_MsSinceSound(void)
{
    long long t = last_sound;
    return t < 0 ? 1 << 30 : (int)(now_ms() - t);
}

int BC_Available(void) { return count; }

int BC_Peek(float *dst, int skip, int max)
{
    pthread_mutex_lock(&mu);
    int n = count - skip < max ? count - skip : max;
    for (int i = 0; i < n; i++) {
        int r = (head + skip + i) % cap * 2;
        dst[2 * i] = ring[r];
        dst[2 * i + 1] = ring[r + 1];
    }
    pthread_mutex_unlock(&mu);
    return n > 0 ? n : 0;
}

void BC_Consume(int frames)
{
    pthread_mutex_lock(&mu);
    if (frames > count) frames = count;
    if (frames > 0) {
        head = (head + frames) % cap;
        count -= frames;
    }
    pthread_mutex_unlock(&mu);
}

int BC_SetVolume(unsigned root, float vol, float *prev)
{
    if (!proc_state(root, NULL, NULL, 0)) return -1;
    *prev = read_volume();
    return write_volume(vol);
}

/* 1 with the old volume when it had to be changed, 0 when it was already there. */
int BC_EnsureVolume(unsigned root, float vol, float *prev)
{
    if (!proc_state(root, NULL, NULL, 0)) return -1;
    *prev = read_volume();
    if (fabsf(*prev - vol) < 1e-7f) return 0;
    return write_volume(vol);
}

/* A join after a hold: the gap is the frames it lasted. */
static void seam(int reason)
{
    last_gap = (int)((now_ms() - held_at) * rate / 1000);
    last_reason = reason;
    seams++;
}

int BC_Media(unsigned root, int cmd)
{
    if (!proc_state(root, NULL, NULL, 0) || (cmd != 46 && cmd != 47)) return -1;
    if (cmd == 47 && !paused) held_at = now_ms();
    if (cmd == 46 && paused) seam(2);
    paused = cmd == 47;
    return 1;
}

int BC_CanFreeze(void)
{
    const char *s = getenv("BGMCAP_FREEZE");
    return s && !strcmp(s, "0") ? 0 : 1;
}

int BC_Freeze(unsigned root)
{
    if (kill((pid_t)root, SIGSTOP)) return -1;
    frozen = root;
    held_at = now_ms();
    return 1;
}

int BC_Thaw(void)
{
    if (!frozen || kill((pid_t)frozen, SIGCONT)) return 0;
    frozen = 0;
    seam(5);
    return 1;
}

int BC_SeamStats(int *gap, float *shift, int *reason)
{
    *gap = last_gap;
    *shift = 0.f;
    *reason = last_reason;
    return seams;
}
