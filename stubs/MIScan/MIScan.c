/*
 * Stand-in for the iris scanner's native SDK (MIScan.dll) and its device, which can't be had here.
 * Built as libMIScan.so beside MIScan_Csharp.dll, where Mono resolves DllImport("MIScan.dll").
 * It exports the entry points of MIScan_Csharp/Dll.cs with the layouts of MIScan_Dll.cs.
 * What the camera sees is the 8-bit grayscale 640x480 BMP named by the environment variable
 * MISCAN_FRAME; every figure it returns is computed from that frame.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define FRAME_WIDTH 640
#define FRAME_HEIGHT 480
#define FRAME_SIZE 308278 /* MIScan.MAX_MAIN_IMAGE_SIZE: headers, palette and pixels */
#define DARK_LEVEL 64     /* pixels below this are taken for the pupil */
#define POLL_MS 100

enum
{
    ERR_SUCCESS = 0,
    ERR_INVALID_PARAM = -1,
    ERR_NOT_CONNECTED = -2,
    ERR_NOT_INITIALIZED = -3,
    ERR_TIMEOUT = -4,
    ERR_NO_IMAGE = -5,
    ERR_UNSUPPORTED_FORMAT = -6,
    ERR_INVALID_IMAGE = -7,
    ERR_NO_THREAD = -8
};

typedef struct
{
    int32_t Quality, X, Y, R;
} IMAGE_QUALITY;

typedef struct
{
    char SerialNo[13];
    char Firmware[13];
    char Make[7];
    char Model[12];
    int32_t Width, Height, DPI;
} DEVICE_INFO;

typedef struct
{
    unsigned char *BitmapImage;
    int32_t BitmapImageLen;
} IMAGE_DATA;

typedef struct
{
    char Model[12];
} DEVICE_LIST;

typedef void (*PREVIEW_CALLBACK)(int, IMAGE_QUALITY *, IMAGE_DATA *);
typedef void (*COMPLETE_CALLBACK)(int, IMAGE_QUALITY *, IMAGE_DATA *);
typedef void (*DETECTION_CALLBACK)(const char *, int);

static const char *const models[] = {"MIS100V2"};
#define MODEL_COUNT ((int)(sizeof(models) / sizeof(models[0])))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static volatile int initialized = 0;
static unsigned char last_image[FRAME_SIZE];
static int last_len = 0;
static char log_path[4096] = "";

/* One StartCapture: its thread, settings and stop flag. */
typedef struct
{
    pthread_t thread;
    int32_t quality, timeout;
    PREVIEW_CALLBACK preview;
    COMPLETE_CALLBACK complete;
    volatile int stop, detached;
} CAPTURE;

static CAPTURE *capture = NULL;
static DETECTION_CALLBACK detection;

const char *BRIRATEC_Auth_GetErrDescription(int32_t code)
{
    switch (code)
    {
    case ERR_SUCCESS: return "Success";
    case ERR_INVALID_PARAM: return "Invalid parameter";
    case ERR_NOT_CONNECTED: return "Device not connected";
    case ERR_NOT_INITIALIZED: return "Device not initialized";
    case ERR_TIMEOUT: return "Capture timeout";
    case ERR_NO_IMAGE: return "No image captured";
    case ERR_UNSUPPORTED_FORMAT: return "Unsupported format";
    case ERR_INVALID_IMAGE: return "Invalid image data";
    case ERR_NO_THREAD: return "Capture could not be started";
    default: return "Unknown error";
    }
}

/* Appends an error to the log that EnableLogs named, and hands the code back. */
static int32_t fail(int32_t code, const char *where)
{
    FILE *f;
    time_t now = time(NULL);
    char stamp[32];

    if (log_path[0] && (f = fopen(log_path, "a")) != NULL)
    {
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s\t%s\t%d\t%s\n", stamp, where, code, BRIRATEC_Auth_GetErrDescription(code));
        fclose(f);
    }
    return code;
}

static void sleep_ms(int ms)
{
    struct timespec ts = {ms / 1000, (ms % 1000) * 1000000L};
    nanosleep(&ts, NULL);
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }

/* A BMP held in memory, with what is needed to read its pixels top-down. */
typedef struct
{
    const unsigned char *data;
    int width, height, bpp, bottom_up;
    uint32_t size, pixels, stride;
} BMP;

static int parse_bmp(const unsigned char *data, BMP *bmp)
{
    int32_t height;

    if (data == NULL || data[0] != 'B' || data[1] != 'M')
        return 0;
    bmp->data = data;
    bmp->size = u32(data + 2);
    bmp->pixels = u32(data + 10);
    bmp->width = (int32_t)u32(data + 18);
    height = (int32_t)u32(data + 22);
    bmp->bottom_up = height > 0;
    bmp->height = height > 0 ? height : -height;
    bmp->bpp = u16(data + 28);
    if (bmp->width <= 0 || bmp->height <= 0 || u32(data + 30) != 0 || (bmp->bpp != 8 && bmp->bpp != 24 && bmp->bpp != 32))
        return 0;
    bmp->stride = ((uint32_t)bmp->width * bmp->bpp / 8 + 3) & ~3u;
    return bmp->pixels + bmp->stride * bmp->height <= bmp->size;
}

/* Gray level of pixel (x, y) counted from the top-left corner. */
static int gray(const BMP *bmp, int x, int y)
{
    int row = bmp->bottom_up ? bmp->height - 1 - y : y;
    const unsigned char *p = bmp->data + bmp->pixels + (uint32_t)row * bmp->stride + x * (bmp->bpp / 8);

    if (bmp->bpp == 8)
        p = bmp->data + 14 + u32(bmp->data + 14) + *p * 4; /* palette entry, blue green red */
    return (p[0] * 114 + p[1] * 587 + p[2] * 299) / 1000;
}

/* Reads the frame that MISCAN_FRAME names; 0 when there is no usable one. */
static int read_frame(unsigned char *frame, BMP *bmp)
{
    const char *path = getenv("MISCAN_FRAME");
    FILE *f;
    size_t len;

    if (path == NULL || (f = fopen(path, "rb")) == NULL)
        return 0;
    len = fread(frame, 1, FRAME_SIZE + 1, f);
    fclose(f);
    if (len < 54 || len > FRAME_SIZE || !parse_bmp(frame, bmp) || bmp->size != len)
        return 0;
    if (bmp->bpp != 8 || bmp->width != FRAME_WIDTH || bmp->height != FRAME_HEIGHT)
        return 0;
    return (int)len;
}

/* Pupil centre and radius from the dark pixels, quality from the contrast of the whole frame. */
static IMAGE_QUALITY measure(const BMP *bmp)
{
    IMAGE_QUALITY q = {0, 0, 0, 0};
    double sum = 0, sum2 = 0, sx = 0, sy = 0, n = (double)bmp->width * bmp->height, sd;
    long dark = 0;
    int x, y, g;

    for (y = 0; y < bmp->height; y++)
        for (x = 0; x < bmp->width; x++)
        {
            g = gray(bmp, x, y);
            sum += g;
            sum2 += (double)g * g;
            if (g < DARK_LEVEL)
            {
                dark++;
                sx += x;
                sy += y;
            }
        }
    sd = sqrt(sum2 / n - (sum / n) * (sum / n));
    q.Quality = sd >= 80 ? 100 : (int32_t)(sd * 100 / 80);
    if (dark > 0)
    {
        q.X = (int32_t)(sx / dark + 0.5);
        q.Y = (int32_t)(sy / dark + 0.5);
        q.R = (int32_t)(sqrt(dark / M_PI) + 0.5);
    }
    return q;
}

static int model_index(const char *name, int32_t len)
{
    int i;
    for (i = 0; name != NULL && i < MODEL_COUNT; i++)
        if (len == (int32_t)strlen(models[i]) && memcmp(name, models[i], len) == 0)
            return i;
    return -1;
}

int32_t BRIRATEC_Auth_GetVersion(char *ver)
{
    if (ver == NULL)
        return fail(ERR_INVALID_PARAM, "GetVersion");
    strcpy(ver, "1.0.0 stand-in");
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_EnableLogs(int32_t level, const char *path)
{
    if (level == 0)
        log_path[0] = 0;
    else if (level == 1 && path != NULL && strlen(path) < sizeof log_path)
        strcpy(log_path, path);
    else
        return fail(ERR_INVALID_PARAM, "EnableLogs");
    return ERR_SUCCESS;
}

static int32_t list_models(DEVICE_LIST *list, int32_t *count)
{
    int i;
    if (count == NULL)
        return fail(ERR_INVALID_PARAM, "GetDeviceList");
    for (i = 0; list != NULL && i < MODEL_COUNT; i++)
        strncpy(list[i].Model, models[i], sizeof list[i].Model);
    *count = MODEL_COUNT;
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_GetDeviceList(DEVICE_LIST *list, int32_t *count) { return list_models(list, count); }
int32_t BRIRATEC_Auth_GetSupportedDeviceList(DEVICE_LIST *list, int32_t *count) { return list_models(list, count); }

static void *report_connected(void *arg)
{
    (void)arg;
    detection(models[0], 1);
    return NULL;
}

int32_t BRIRATEC_Auth_RegisterDetectionCallback(DETECTION_CALLBACK callback)
{
    pthread_t thread;

    if (callback == NULL)
        return fail(ERR_INVALID_PARAM, "RegisterDetectionCallback");
    detection = callback;
    if (pthread_create(&thread, NULL, report_connected, NULL) == 0)
        pthread_detach(thread);
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_IsDeviceConnected(int32_t fd, const char *name, int32_t len)
{
    (void)fd;
    return model_index(name, len) < 0 ? fail(ERR_NOT_CONNECTED, "IsDeviceConnected") : ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_InitDevice(int32_t fd, const char *name, int32_t len, DEVICE_INFO *info)
{
    int i = model_index(name, len);

    (void)fd;
    if (i < 0 || info == NULL)
        return fail(i < 0 ? ERR_NOT_CONNECTED : ERR_INVALID_PARAM, "InitDevice");
    memset(info, 0, sizeof *info);
    snprintf(info->SerialNo, sizeof info->SerialNo, "STUB%08d", i + 1);
    snprintf(info->Firmware, sizeof info->Firmware, "1.0.0");
    snprintf(info->Make, sizeof info->Make, "Stub");
    snprintf(info->Model, sizeof info->Model, "%s", models[i]);
    info->Width = FRAME_WIDTH;
    info->Height = FRAME_HEIGHT;
    info->DPI = 500;
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return ERR_SUCCESS;
}

static void keep_image(const unsigned char *frame, int len)
{
    pthread_mutex_lock(&lock);
    memcpy(last_image, frame, len);
    last_len = len;
    pthread_mutex_unlock(&lock);
}

/* Reads a frame, measures it and shows it to preview; 0 when there is no usable frame. */
static int preview_frame(unsigned char *frame, PREVIEW_CALLBACK preview, IMAGE_QUALITY *q)
{
    IMAGE_DATA data;
    BMP bmp;
    int len = read_frame(frame, &bmp);

    if (len == 0)
        return 0;
    *q = measure(&bmp);
    data.BitmapImage = frame;
    data.BitmapImageLen = len;
    if (preview != NULL)
        preview(ERR_SUCCESS, q, &data);
    return len;
}

int32_t BRIRATEC_Auth_AutoCapture(int32_t timeout, int32_t *quality, PREVIEW_CALLBACK preview, IMAGE_DATA *image)
{
    unsigned char *frame;
    long deadline = now_ms() + timeout;
    IMAGE_QUALITY q;
    int len;

    if (quality == NULL || image == NULL || image->BitmapImage == NULL)
        return fail(ERR_INVALID_PARAM, "AutoCapture");
    *quality = 0;
    image->BitmapImageLen = 0;
    if (!initialized)
        return fail(ERR_NOT_INITIALIZED, "AutoCapture");
    frame = malloc(FRAME_SIZE + 1);
    while ((len = preview_frame(frame, preview, &q)) == 0)
    {
        if (now_ms() >= deadline)
        {
            free(frame);
            return fail(ERR_TIMEOUT, "AutoCapture");
        }
        sleep_ms(POLL_MS);
    }
    memcpy(image->BitmapImage, frame, len);
    image->BitmapImageLen = len;
    *quality = q.Quality;
    keep_image(frame, len);
    free(frame);
    return ERR_SUCCESS;
}

/* Frames until one reaches the quality asked for, the timeout passes or the capture is stopped. */
static void *capture_loop(void *arg)
{
    CAPTURE *c = arg;
    unsigned char *frame = malloc(FRAME_SIZE + 1);
    long deadline = now_ms() + c->timeout;
    IMAGE_QUALITY q;
    int len;

    while (!c->stop)
    {
        if ((len = preview_frame(frame, c->preview, &q)) > 0)
        {
            if (q.Quality >= c->quality && !c->stop)
            {
                IMAGE_DATA data = {frame, len};
                keep_image(frame, len);
                c->complete(ERR_SUCCESS, &q, &data);
                break;
            }
        }
        if (now_ms() >= deadline)
        {
            IMAGE_QUALITY none = {0, 0, 0, 0};
            IMAGE_DATA empty = {NULL, 0};
            if (!c->stop)
                c->complete(fail(ERR_TIMEOUT, "StartCapture"), &none, &empty);
            break;
        }
        sleep_ms(POLL_MS);
    }
    free(frame);
    if (c->detached)
        free(c);
    return NULL;
}

int32_t BRIRATEC_Auth_StopCapture(void)
{
    CAPTURE *c;

    pthread_mutex_lock(&lock);
    c = capture;
    capture = NULL;
    pthread_mutex_unlock(&lock);
    if (c == NULL)
        return ERR_SUCCESS;
    c->stop = 1;
    if (pthread_equal(pthread_self(), c->thread))
    {
        c->detached = 1; /* stopped from one of its own callbacks: it frees itself */
        pthread_detach(c->thread);
    }
    else
    {
        pthread_join(c->thread, NULL);
        free(c);
    }
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_StartCapture(int32_t quality, int32_t timeout, PREVIEW_CALLBACK preview, COMPLETE_CALLBACK complete)
{
    CAPTURE *c;

    if (complete == NULL)
        return fail(ERR_INVALID_PARAM, "StartCapture");
    if (!initialized)
        return fail(ERR_NOT_INITIALIZED, "StartCapture");
    BRIRATEC_Auth_StopCapture(); /* the one before, finished or not, ends first */
    c = calloc(1, sizeof *c);
    c->quality = quality;
    c->timeout = timeout;
    c->preview = preview;
    c->complete = complete;
    if (pthread_create(&c->thread, NULL, capture_loop, c) != 0)
    {
        free(c);
        return fail(ERR_NO_THREAD, "StartCapture");
    }
    pthread_mutex_lock(&lock);
    capture = c;
    pthread_mutex_unlock(&lock);
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_UninitDevice(void)
{
    if (!initialized)
        return fail(ERR_NOT_INITIALIZED, "UninitDevice");
    BRIRATEC_Auth_StopCapture();
    initialized = 0;
    return ERR_SUCCESS;
}

int32_t BRIRATEC_Auth_GetImage(unsigned char *out, int32_t *len, int32_t format, int32_t ratio)
{
    BMP bmp;
    int y;
    int32_t ret = ERR_SUCCESS;

    (void)ratio;
    if (out == NULL || len == NULL)
        return fail(ERR_INVALID_PARAM, "GetImage");
    *len = 0;
    pthread_mutex_lock(&lock);
    if (!initialized)
        ret = ERR_NOT_INITIALIZED;
    else if (last_len == 0)
        ret = ERR_NO_IMAGE;
    else if (format == 0) /* BMP */
    {
        memcpy(out, last_image, last_len);
        *len = last_len;
    }
    else if (format == 1) /* RAW: the pixel rows, top-down */
    {
        parse_bmp(last_image, &bmp);
        for (y = 0; y < bmp.height; y++)
            memcpy(out + y * bmp.width, last_image + bmp.pixels + (bmp.bottom_up ? bmp.height - 1 - y : y) * bmp.stride, bmp.width);
        *len = bmp.width * bmp.height;
    }
    else
        ret = ERR_UNSUPPORTED_FORMAT;
    pthread_mutex_unlock(&lock);
    return ret == ERR_SUCCESS ? ret : fail(ret, "GetImage");
}

/* Score 0 to 1000: the correlation of the two images' gray levels over the area they share. */
int32_t BRIRATEC_Auth_MatchIrisData(const unsigned char *gallery, const unsigned char *probe, int32_t *score)
{
    BMP a, b;
    double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0, n, cov, var;
    int x, y, ga, gb, w, h;

    if (score == NULL)
        return fail(ERR_INVALID_PARAM, "MatchIrisData");
    *score = 0;
    if (!parse_bmp(gallery, &a) || !parse_bmp(probe, &b))
        return fail(ERR_INVALID_IMAGE, "MatchIrisData");
    w = a.width < b.width ? a.width : b.width;
    h = a.height < b.height ? a.height : b.height;
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++)
        {
            ga = gray(&a, x, y);
            gb = gray(&b, x, y);
            sa += ga;
            sb += gb;
            saa += (double)ga * ga;
            sbb += (double)gb * gb;
            sab += (double)ga * gb;
        }
    n = (double)w * h;
    cov = sab / n - (sa / n) * (sb / n);
    var = (saa / n - (sa / n) * (sa / n)) * (sbb / n - (sb / n) * (sb / n));
    if (var > 0 && cov > 0)
        *score = (int32_t)(1000 * cov / sqrt(var) + 0.5);
    else if (var == 0 && sa == sb)
        *score = 1000; /* two identical flat images */
    return ERR_SUCCESS;
}
