/*
 * Stand-in for the native capture engine, AudioCaptureLib.dll, and its audio device. It exports
 * the names that Library.cs binds plus Initialize, with the signatures declared there. It keeps
 * one current source, whose PCM format comes from the properties block; recording writes a WAV
 * file, and a thread in place of the device appends 10 ms of silence to it and hands a frame to
 * the frame callback. Built as a shared object under the engine's own file name.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define S_OK 0
#define S_FALSE 1
#define E_UNEXPECTED ((int32_t)0x8000FFFF)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define E_INSUFFICIENT_BUFFER ((int32_t)0x8007007A)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } Guid;

/* IUnknown and Interop.Core.BaseInterface */
static const Guid IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid IID_BaseInterface = { 0xc013dac8, 0x88fb, 0x43e8, { 0xbb, 0x17, 0x33, 0x6c, 0x6c, 0x1f, 0x7a, 0x33 } };
/* The audio major type and the PCM subtype */
static const Guid MediaType_Audio = { 0x73647561, 0x0000, 0x0010, { 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 } };
static const Guid AudioFormat_PCM = { 0x00000001, 0x0000, 0x0010, { 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 } };

typedef int (*FnOnResult)(void *result);
typedef int (*FnOnComplete)(const char *text);
typedef int (*FnOnFrame)(void *frame);
typedef int (*FnOnStatus)(int error, uint32_t status, const uint8_t *text, int cbText);

/* Every object handed out: a manager, a result holding an HRESULT, or a frame. */
typedef struct Object Object;
typedef struct {
    int32_t (*QueryInterface)(Object *self, const Guid *iid, void **out);
    uint32_t (*AddRef)(Object *self);
    uint32_t (*Release)(Object *self);
} ObjectVtbl;
struct Object {
    const ObjectVtbl *vtbl;
    uint32_t refs;
    int32_t hr;
};

static uint32_t AddRef(Object *self)
{
    return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(Object *self)
{
    uint32_t refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (0 == refs)
        free(self);
    return refs;
}

static int32_t QueryInterface(Object *self, const Guid *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(Guid)) && memcmp(iid, &IID_BaseInterface, sizeof(Guid))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *out = self;
    return S_OK;
}

static const ObjectVtbl vtbl = { QueryInterface, AddRef, Release };

static Object *NewObject(int32_t hr)
{
    Object *o = malloc(sizeof(Object));
    o->vtbl = &vtbl;
    o->refs = 1;
    o->hr = hr;
    return o;
}

/* WAVEFORMATEX: 18 bytes, the last two (cbSize) zero */
typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytesPerSecond;
    uint16_t blockAlign, bits, extra;
} WaveFormat;

/* The one current source */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int rate = 44100, channels = 2, bits = 16, initialized;
static FnOnFrame onFrame;
static FnOnStatus onStatus;
static FILE *file;
static uint32_t dataBytes;
static pthread_t device;

static WaveFormat Format(void)
{
    WaveFormat w = { 1, channels, rate, rate * channels * bits / 8, channels * bits / 8, bits, 0 };
    return w;
}

/* Reads one UTF-16 string ended by a two-byte zero into UTF-8, cut to fit; false when the block
   ends first. */
static int ReadString(const uint8_t *buffer, uint32_t size, uint32_t *pos, char *out, int cap)
{
    int n = 0;
    while (*pos + 1 < size) {
        uint16_t c = buffer[*pos] | buffer[*pos + 1] << 8;
        *pos += 2;
        if (0 == c) {
            out[n] = 0;
            return 1;
        }
        if (n + (c < 0x80 ? 1 : c < 0x800 ? 2 : 3) >= cap)
            continue;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
            out[n++] = 0xC0 | c >> 6, out[n++] = 0x80 | (c & 0x3F);
        else
            out[n++] = 0xE0 | c >> 12, out[n++] = 0x80 | (c >> 6 & 0x3F), out[n++] = 0x80 | (c & 0x3F);
    }
    out[n] = 0;
    return 0;
}

/* Sets the current source's format from a key/value block; a value that is not a positive number
   leaves the source uninitialized. Called under the lock. */
static int Parse(const uint8_t *buffer, uint32_t size)
{
    char key[64], value[64], *end;
    uint32_t pos = 0;
    rate = 44100, channels = 2, bits = 16, initialized = 1;
    while (ReadString(buffer, size, &pos, key, sizeof key) && ReadString(buffer, size, &pos, value, sizeof value)) {
        int *field = !strcmp(key, "SampleRate") ? &rate : !strcmp(key, "Channels") ? &channels
            : !strcmp(key, "BitsPerSample") ? &bits : NULL;
        long n = strtol(value, &end, 10);
        if (!field)
            continue;
        if (end == value || *end || n <= 0 || n > 1000000)
            initialized = 0;
        else
            *field = (int)n;
    }
    return initialized;
}

static void Status(int error, uint32_t status, const char *text)
{
    uint16_t w[128];
    int n;
    FnOnStatus fn;

    pthread_mutex_lock(&lock);
    fn = onStatus;
    pthread_mutex_unlock(&lock);
    for (n = 0; text[n] && n < 127; n++)
        w[n] = (uint8_t)text[n];
    w[n] = 0;
    if (fn)
        fn(error, status, (const uint8_t *)w, 2 * (n + 1));
}

/* Calls the result callback with the result object, then the completion callback, and drops the
   engine's own reference to the result. */
static void Complete(FnOnResult fnOnResult, Object *result, FnOnComplete fnOnComplete, const char *text)
{
    if (fnOnResult)
        fnOnResult(result);
    if (fnOnComplete)
        fnOnComplete(text);
    Release(result);
}

static void WriteHeader(FILE *f, uint32_t data)
{
    WaveFormat w = Format();
    uint32_t riff = 36 + data, fmt = 16;
    fseek(f, 0, SEEK_SET);
    fwrite("RIFF", 1, 4, f);
    fwrite(&riff, 4, 1, f);
    fwrite("WAVEfmt ", 1, 8, f);
    fwrite(&fmt, 4, 1, f);
    fwrite(&w, 1, 16, f);
    fwrite("data", 1, 4, f);
    fwrite(&data, 4, 1, f);
}

/* The device: every 10 ms a frame of silence goes to the file and to the frame callback. */
static void *Device(void *arg)
{
    FILE *f = arg;
    for (;;) {
        WaveFormat w;
        uint8_t *silence;
        FnOnFrame fn;

        usleep(10000);
        pthread_mutex_lock(&lock);
        if (!file) {
            pthread_mutex_unlock(&lock);
            return NULL;
        }
        w = Format();
        silence = malloc(w.bytesPerSecond / 100);
        memset(silence, 8 == bits ? 0x80 : 0, w.bytesPerSecond / 100);
        dataBytes += fwrite(silence, 1, w.bytesPerSecond / 100, f);
        free(silence);
        fn = onFrame;
        pthread_mutex_unlock(&lock);
        if (fn) {
            Object *frame = NewObject(S_OK);
            fn(frame);
            Release(frame);
        }
    }
}

/* Stops the device and finishes the file; false when nothing was recording. */
static int StopDevice(void)
{
    FILE *f;
    pthread_mutex_lock(&lock);
    f = file;
    file = NULL;
    pthread_mutex_unlock(&lock);
    if (!f)
        return 0;
    pthread_join(device, NULL);
    pthread_mutex_lock(&lock);
    WriteHeader(f, dataBytes);
    fclose(f);
    pthread_mutex_unlock(&lock);
    return 1;
}

static int Recording(void)
{
    int recording;
    pthread_mutex_lock(&lock);
    recording = NULL != file;
    pthread_mutex_unlock(&lock);
    return recording;
}

int Base_Addref(Object *p)
{
    return p->vtbl->AddRef(p);
}

int Base_Release(Object *p)
{
    return p->vtbl->Release(p);
}

int ModuleInitialize(void)
{
    return S_OK;
}

int Initialize(void)
{
    return S_OK;
}

int ModuleShutdown(void)
{
    return S_OK;
}

int MediaManager_CoCreate(Object **pMediaManager)
{
    *pMediaManager = NewObject(S_OK);
    return S_OK;
}

int MediaSource_CoCreateBegin(const uint8_t *buffer, uint32_t size,
    FnOnResult fnOnResult, FnOnResult fnOnSourceReady, FnOnComplete fnOnComplete)
{
    char text[80];
    Object *result;

    pthread_mutex_lock(&lock);
    result = NewObject(Parse(buffer, size) ? S_OK : S_FALSE);
    snprintf(text, sizeof text, "PCM %d Hz, %d channels, %d bits", rate, channels, bits);
    pthread_mutex_unlock(&lock);
    if (fnOnResult)
        fnOnResult(result);
    Complete(fnOnSourceReady, result, fnOnComplete, text);
    return S_OK;
}

int MediaSource_CoCreateEnd(void *pMediaManager, void *pMediaSource, Object *pResult)
{
    return pResult ? pResult->hr : E_POINTER;
}

int MediaSource_EndGetInitializeResult(void *pMediaSource, int *pInitResult, Object *pResult)
{
    if (!pResult)
        return E_POINTER;
    *pInitResult = S_OK == pResult->hr;
    return S_OK;
}

int MediaSource_SetProperties(void *pMediaSource, const uint8_t *buffer, uint32_t size)
{
    int accepted;
    pthread_mutex_lock(&lock);
    accepted = Parse(buffer, size);
    pthread_mutex_unlock(&lock);
    return accepted ? S_OK : S_FALSE;
}

int MediaSource_AddCallback(FnOnFrame fnOnFrame)
{
    pthread_mutex_lock(&lock);
    onFrame = fnOnFrame;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

int MediaSource_AddStatusCallback(void *pMediaSource, FnOnStatus fnOnStatus)
{
    pthread_mutex_lock(&lock);
    onStatus = fnOnStatus;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

int MediaSource_GetPrimaryAndSecondaryType(void *pMediaSource, Guid *primary, Guid *secondary)
{
    *primary = MediaType_Audio;
    *secondary = AudioFormat_PCM;
    return S_OK;
}

/* Two calls: with a null buffer only the size is written, then the buffer is filled. */
int MediaSource_GetPrivateData(void *buffer, int *size)
{
    WaveFormat w;
    if (buffer && *size < 18)
        return E_INSUFFICIENT_BUFFER;
    pthread_mutex_lock(&lock);
    w = Format();
    pthread_mutex_unlock(&lock);
    if (buffer)
        memcpy(buffer, &w, 18);
    *size = 18;
    return S_OK;
}

int MediaSource_StartRecordingBegin(FnOnResult fnOnResult, FnOnComplete fnOnComplete,
    const uint8_t *pFilename, int cbFilename)
{
    char path[4096];
    uint32_t pos = 0;
    int32_t hr = S_OK;

    ReadString(pFilename, (uint32_t)cbFilename, &pos, path, sizeof path);
    pthread_mutex_lock(&lock);
    if (!initialized || file)
        hr = E_UNEXPECTED;
    else if (!(file = fopen(path, "w+b")))
        hr = E_FAIL;
    else {
        dataBytes = 0;
        WriteHeader(file, 0);
        pthread_create(&device, NULL, Device, file);
    }
    pthread_mutex_unlock(&lock);
    if (0 > hr) {
        Status(1, (uint32_t)hr, "recording failed to start");
        return hr;
    }
    Status(0, 0, "recording started");
    Complete(fnOnResult, NewObject(S_OK), fnOnComplete, "recording");
    return S_OK;
}

int MediaSource_StartRecordingEnd(void *pMediaSource, Object *pResult)
{
    if (!pResult)
        return E_POINTER;
    return 0 > pResult->hr ? pResult->hr : Recording() ? S_OK : S_FALSE;
}

int MediaSource_StopRecordingBegin(FnOnResult fnOnResult, FnOnComplete fnOnComplete)
{
    if (!StopDevice())
        return S_FALSE;
    Status(0, 0, "recording stopped");
    Complete(fnOnResult, NewObject(S_OK), fnOnComplete, "stopped");
    return S_OK;
}

int MediaSource_StopRecordingEnd(FnOnComplete fnOnComplete)
{
    int recording = Recording();
    if (fnOnComplete)
        fnOnComplete(recording ? "recording" : "stopped");
    return recording ? S_FALSE : S_OK;
}

int MediaSource_Close(FnOnComplete fnOnComplete)
{
    StopDevice();
    pthread_mutex_lock(&lock);
    onFrame = NULL;
    onStatus = NULL;
    pthread_mutex_unlock(&lock);
    if (fnOnComplete)
        fnOnComplete("closed");
    return S_OK;
}
