/* Stand-in for SharpPlayerLib.dll, the native capture engine, which is not in the repository: the
   exports of SharpPlayer/src/SharpIntrface.cs, with the struct layouts of AVStructures.cs and
   DSHOWStructInterface.cs. It captures no device: while running, outputs that ask for frames get
   blank BGR24 frames at their size and rate, and outputs that ask for a file get blank video and
   silent audio written by ffmpeg (beside the program on Windows, on the PATH elsewhere). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#ifdef _WIN32
#include <windows.h>
#include <process.h>
#include <io.h>
#include <fcntl.h>
#define EXPORT __declspec(dllexport)
#define CB __stdcall
typedef HANDLE thread_t;
static uint64_t now_ms(void) { return GetTickCount64(); }
static void sleep_ms(int ms) { Sleep(ms); }
#else
#include <pthread.h>
#include <time.h>
#define EXPORT __attribute__((visibility("default")))
#define CB
typedef pthread_t thread_t;
static uint64_t now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000; }
static void sleep_ms(int ms) { struct timespec t = { 0, ms * 1000000L }; nanosleep(&t, NULL); }
#endif

typedef struct { int num, den; } AVRational;

typedef struct {
    char format[10], frameFormat[10], name[256], codec[10];
    AVRational framerate;
    int width, height, bufferSize, sampleRate, sampleSize, channels, channelLayout, type, sourceID, enable;
    char otherOptions[512];
    int timeDelay;
} SourceOptionsHandle;

typedef struct {
    char format[10];
    int width, height, sampleRate, sampleSize, sampleFmt, channels, channelLayout, type;
    char codecName[10];
    int bitrate, crf;
    char preset[100];
    int sourcesID[10];
    int outID;
    float timescale;
    AVRational framerate;
    char fileName[256];
    int outType; /* 0 frames, 1 file, 2 both */
} OutOptionHandle;

typedef struct {
    uint8_t **frame;
    int *linesize;
    int height, width, pts, type, channels, channelLayout, sampleRate, sampleSize, sourceID;
    char format[10];
    AVRational timebase;
} FrameInfo;

typedef struct { int messageType, num; char message[1024]; } Message;
typedef struct { char name[100]; int32_t type; char jsonAnsver[5000]; } DshowOpt;

typedef void (CB *AboutMessage)(Message *);
typedef void (CB *FrameUpdate)(FrameInfo *);
typedef void (CB *AboutStateChange)(int);

typedef struct {
    SourceOptionsHandle src[8];
    OutOptionHandle out[8];
    int srcCount, outCount;
    FrameUpdate onFrame;
    AboutStateChange onState;
    volatile int running;
    int hasThread;
    thread_t thread;
} Manager;

static AboutMessage onMessage;

static void report(Manager *m, int state) { AboutStateChange f = m->onState; if (f) f(state); }

/* An output's size and rate are its own where set, else those of its first source (a desktop's crop
   in otherOptions, {"options":[{"name":"crop",...,"width":W,"height":H}]}, first), else a default. */
static void settle(Manager *m, const OutOptionHandle *o, int *w, int *h, AVRational *r)
{
    const SourceOptionsHandle *s = NULL;
    for (int i = 0; i < m->srcCount && !s; i++)
        if (m->src[i].sourceID == o->sourcesID[0] && m->src[i].type == o->type) s = &m->src[i];
    int cw = 0, ch = 0;
    const char *crop = s ? strstr(s->otherOptions, "\"crop\"") : NULL, *p;
    if (crop && (p = strstr(crop, "\"width\":"))) cw = atoi(p + 8);
    if (crop && (p = strstr(crop, "\"height\":"))) ch = atoi(p + 9);
    *w = o->width > 0 ? o->width : cw > 0 ? cw : s && s->width > 0 ? s->width : 640;
    *h = o->height > 0 ? o->height : ch > 0 ? ch : s && s->height > 0 ? s->height : 480;
    *r = o->framerate.num > 0 && o->framerate.den > 0 ? o->framerate
        : s && s->framerate.num > 0 && s->framerate.den > 0 ? s->framerate : (AVRational){ 30, 1 };
}

static void ffmpeg_path(char *path, size_t size)
{
#ifdef _WIN32
    GetModuleFileNameA(NULL, path, (DWORD)size);
    char *slash = strrchr(path, '\\');
    strcpy(slash ? slash + 1 : path, "ffmpeg.exe");
#else
    snprintf(path, size, "ffmpeg");
#endif
}

/* ffmpeg with a pipe to its stdin, into which Stop writes "q". */
#ifdef _WIN32
typedef struct { FILE *in; HANDLE proc; } Pipe;
/* _popen gives a GUI program (SharpPlayer, DrameDor) no working stream: ffmpeg is started directly,
   with no console window. */
static Pipe pipe_open(char *cmd)
{
    Pipe p = { NULL, NULL };
    SECURITY_ATTRIBUTES sa = { sizeof sa, NULL, TRUE };
    STARTUPINFOA si = { sizeof si };
    PROCESS_INFORMATION pi;
    HANDLE rd, wr;
    if (!CreatePipe(&rd, &wr, &sa, 0)) return p;
    SetHandleInformation(wr, HANDLE_FLAG_INHERIT, 0);
    si.dwFlags = STARTF_USESTDHANDLES;
    si.hStdInput = rd;
    si.hStdOutput = GetStdHandle(STD_OUTPUT_HANDLE);
    si.hStdError = GetStdHandle(STD_ERROR_HANDLE);
    if (CreateProcessA(NULL, cmd, NULL, NULL, TRUE, CREATE_NO_WINDOW, NULL, NULL, &si, &pi))
    {
        CloseHandle(pi.hThread);
        p.proc = pi.hProcess;
        p.in = _fdopen(_open_osfhandle((intptr_t)wr, _O_WRONLY), "w");
    }
    else
        CloseHandle(wr);
    CloseHandle(rd);
    return p;
}
static int pipe_close(Pipe p)
{
    DWORD code = 1;
    fclose(p.in);
    WaitForSingleObject(p.proc, INFINITE);
    GetExitCodeProcess(p.proc, &code);
    CloseHandle(p.proc);
    return (int)code;
}
#else
typedef struct { FILE *in; } Pipe;
static Pipe pipe_open(char *cmd) { Pipe p = { popen(cmd, "w") }; return p; }
static int pipe_close(Pipe p) { return pclose(p.in); }
#endif

/* One ffmpeg per file name: the outputs that share it give it a blank video and a silent audio track. */
static Pipe open_file(Manager *m, OutOptionHandle *out, int n, int first)
{
    char cmd[2048], exe[1024];
    int w, h, video = 0, audio = 0;
    AVRational r;
    ffmpeg_path(exe, sizeof exe);
    int len = snprintf(cmd, sizeof cmd, "\"%s\" -y -loglevel error", exe);
    for (int j = first; j < n; j++)
    {
        if (strcmp(out[j].fileName, out[first].fileName) != 0 || out[j].outType < 1) continue;
        if (out[j].type == 1 && !audio++)
            len += snprintf(cmd + len, sizeof cmd - len, " -re -f lavfi -i anullsrc=r=%d:cl=%s",
                out[j].sampleRate > 0 ? out[j].sampleRate : 44100, out[j].channels == 1 ? "mono" : "stereo");
        else if (out[j].type != 1 && !video++)
        {
            settle(m, &out[j], &w, &h, &r);
            len += snprintf(cmd + len, sizeof cmd - len, " -re -f lavfi -i color=c=black:s=%dx%d:r=%d/%d", w, h, r.num, r.den);
        }
    }
    /* Output options go after all inputs, or ffmpeg applies them to the input that follows. */
    snprintf(cmd + len, sizeof cmd - len, "%s \"%s\"", video ? " -pix_fmt yuv420p" : "", out[first].fileName);
    return pipe_open(cmd);
}

static void run(Manager *m)
{
    OutOptionHandle out[8];
    int n = m->outCount, w[8], h[8], sent[8] = { 0 }, stride[8];
    AVRational r[8];
    uint8_t *buf[8] = { 0 };
    Pipe file[8] = { { 0 } };
    memcpy(out, m->out, sizeof out);
    for (int i = 0; i < n; i++)
    {
        settle(m, &out[i], &w[i], &h[i], &r[i]);
        stride[i] = w[i] * 3;
        if (out[i].type != 1 && (out[i].outType == 0 || out[i].outType == 2))
            buf[i] = calloc((size_t)stride[i] * h[i], 1);
        int seen = 0;
        for (int j = 0; j < i; j++) seen |= out[j].outType >= 1 && strcmp(out[j].fileName, out[i].fileName) == 0;
        if (out[i].outType >= 1 && out[i].fileName[0] && !seen)
            file[i] = open_file(m, out, n, i);
    }
    report(m, 1);
    uint64_t start = now_ms();
    while (m->running)
    {
        uint64_t elapsed = now_ms() - start;
        for (int i = 0; i < n; i++)
            while (buf[i] && (uint64_t)sent[i] * 1000 * r[i].den / r[i].num <= elapsed)
            {
                FrameInfo f = { &buf[i], &stride[i], h[i], w[i], sent[i]++, 0, 0, 0, 0, 0, out[i].sourcesID[0], "bgr24", { r[i].den, r[i].num } };
                FrameUpdate cb = m->onFrame;
                if (cb) cb(&f);
            }
        sleep_ms(5);
    }
    for (int i = 0; i < n; i++)
    {
        free(buf[i]);
        if (!file[i].in) continue;
        fputs("q\n", file[i].in);
        fflush(file[i].in);
        if (pipe_close(file[i]) != 0 && onMessage)
        {
            Message msg = { 1, 0, "" };
            snprintf(msg.message, sizeof msg.message, "ffmpeg could not write %s", out[i].fileName);
            onMessage(&msg);
        }
    }
    report(m, 0);
}

#ifdef _WIN32
static unsigned __stdcall run_thread(void *m) { run(m); return 0; }
static void thread_start(Manager *m) { m->thread = (HANDLE)_beginthreadex(NULL, 0, run_thread, m, 0, NULL); }
static void thread_join(Manager *m) { WaitForSingleObject(m->thread, INFINITE); CloseHandle(m->thread); }
#else
static void *run_thread(void *m) { run(m); return NULL; }
static void thread_start(Manager *m) { pthread_create(&m->thread, NULL, run_thread, m); }
static void thread_join(Manager *m) { pthread_join(m->thread, NULL); }
#endif

EXPORT Manager *ManagerCreate(void) { return calloc(1, sizeof(Manager)); }

/* Keeps the enabled sources and the outputs; non-zero when there is nothing to capture. */
EXPORT int OpenSource(Manager *m, SourceOptionsHandle *in, int count, OutOptionHandle *out, int outCount)
{
    m->srcCount = 0;
    for (int i = 0; i < count && i < 8; i++)
        if (in[i].enable) m->src[m->srcCount++] = in[i];
    m->outCount = outCount < 8 ? outCount : 8;
    memcpy(m->out, out, sizeof *out * m->outCount);
    return m->srcCount > 0 && m->outCount > 0 ? 0 : 1;
}

/* The capture thread reports 1 once started and 0 once its files are closed; Stop only asks it to
   end, so a frame callback that waits on the caller's thread cannot deadlock. */
EXPORT void Start(Manager *m)
{
    if (m->running) return;
    if (m->hasThread) thread_join(m);
    m->running = m->hasThread = 1;
    thread_start(m);
}

EXPORT void Stop(Manager *m) { m->running = 0; }

EXPORT void DeleteManager(Manager *m)
{
    m->running = 0;
    if (m->hasThread) thread_join(m);
    free(m);
}

EXPORT void SetMessageDelegate(AboutMessage f) { onMessage = f; }
EXPORT void SetFrameUpdateDelegate(Manager *m, FrameUpdate f) { m->onFrame = f; }
EXPORT void SetStateChangeDelegate(Manager *m, AboutStateChange f) { m->onState = f; }

/* Answers what DshowDeviceInfo (type 0) or DshowAudioDeviceInfo (type 1) parse; no name, no answer. */
EXPORT void GetDevicesOptions(DshowOpt *opt)
{
    if (!opt->name[0])
        opt->jsonAnsver[0] = 0;
    else if (opt->type == 0)
        snprintf(opt->jsonAnsver, sizeof opt->jsonAnsver, "{\"DeviceName\":\"%s\",\"PixelFormats\":[{\"FormatName\":\"bgr24\","
            "\"max_fps\":30,\"min_fps\":5,\"sizes\":[\"640x480\",\"1280x720\"]}],\"CodedFormats\":[]}", opt->name);
    else
        snprintf(opt->jsonAnsver, sizeof opt->jsonAnsver, "{\"DeviceName\":\"%s\",\"SampleRates\":[44100,48000],"
            "\"Channels\":[1,2],\"BitsPerFrame\":[16]}", opt->name);
}
