/*
 * Stand-in for the few functions of Windows' kernel32.dll and user32.dll that the launcher
 * declares, so that it runs under Mono on Linux. ShaolinLauncher.exe.config (from
 * stubs/ShaolinLauncher.exe.config) maps both DLL names to this library; stubs/install-stubs
 * builds it. Each function does its work for real on this machine.
 */
#include <dlfcn.h>
#include <langinfo.h>
#include <locale.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

/* The system's ANSI code page, from the charset of the C locale. */
unsigned int GetACP(void)
{
    setlocale(LC_CTYPE, "");
    const char *cs = nl_langinfo(CODESET);
    if (!strcasecmp(cs, "UTF-8")) return 65001;
    if (!strcasecmp(cs, "BIG5")) return 950;
    if (!strcasecmp(cs, "GBK") || !strcasecmp(cs, "GB2312") || !strcasecmp(cs, "GB18030")) return 936;
    return 1252;
}

/* UTF-16 to UTF-8; the caller frees the result. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(3 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

void *LoadLibraryW(const uint16_t *path)
{
    char *p = utf8(path);
    void *h = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    free(p);
    return h;
}

/* TIME_ZONE_INFORMATION: Bias, StandardName[32], StandardDate, StandardBias, DaylightName[32],
   DaylightDate, DaylightBias; 172 bytes. */
#pragma pack(push, 4)
typedef struct
{
    int32_t bias;
    uint16_t standardName[32];
    uint16_t standardDate[8];
    int32_t standardBias;
    uint16_t daylightName[32];
    uint16_t daylightDate[8];
    int32_t daylightBias;
} TimeZoneInformation;
#pragma pack(pop)

static void widen(uint16_t *to, const char *from)
{
    int i = 0;
    for (; from[i] && i < 31; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

unsigned int GetTimeZoneInformation(TimeZoneInformation *tzi)
{
    tzset();
    memset(tzi, 0, sizeof *tzi);
    tzi->bias = (int32_t)(timezone / 60);
    widen(tzi->standardName, tzname[0]);
    widen(tzi->daylightName, tzname[1]);
    if (!daylight) return 0; /* TIME_ZONE_ID_UNKNOWN */
    tzi->daylightBias = -60;
    time_t now = time(NULL);
    struct tm local;
    localtime_r(&now, &local);
    return local.tm_isdst > 0 ? 2 : 1; /* TIME_ZONE_ID_DAYLIGHT : TIME_ZONE_ID_STANDARD */
}

int CloseHandle(void *h) { (void)h; return 1; }
int SetProcessDPIAware(void) { return 1; }

/*
 * Under Mono's X11 driver a window handle is its X window, and libgdiplus hands out the
 * Graphics itself as the HDC and marks it busy. The window's pixels are read with XGetImage and
 * drawn into that Graphics between a release and a new GetDC, so the caller's ReleaseHdc pairs.
 */
int PrintWindow(void *hwnd, void *hdc, unsigned int flags)
{
    (void)flags;
    void *gdip = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!gdip) return 0;
    int (*releaseDC)(void *, void *) = dlsym(gdip, "GdipReleaseDC");
    int (*getDC)(void *, void **) = dlsym(gdip, "GdipGetDC");
    int (*fromScan0)(int, int, int, int, void *, void **) = dlsym(gdip, "GdipCreateBitmapFromScan0");
    int (*drawImage)(void *, void *, int, int) = dlsym(gdip, "GdipDrawImageI");
    int (*dispose)(void *) = dlsym(gdip, "GdipDisposeImage");
    Display *dpy = XOpenDisplay(NULL);
    if (!releaseDC || !getDC || !fromScan0 || !drawImage || !dispose || !dpy) return 0;
    int ok = 0;
    Window win = (Window)(uintptr_t)hwnd;
    XWindowAttributes a;
    XImage *img = XGetWindowAttributes(dpy, win, &a) ? XGetImage(dpy, win, 0, 0, a.width, a.height, AllPlanes, ZPixmap) : NULL;
    if (img && img->bits_per_pixel == 32)
    {
        for (int y = 0; y < img->height; y++)
            for (int x = 0; x < img->width; x++)
                ((unsigned char *)img->data)[y * img->bytes_per_line + 4 * x + 3] = 0xFF;
        void *bitmap = NULL, *dc = NULL;
        releaseDC(hdc, hdc);
        if (fromScan0(img->width, img->height, img->bytes_per_line, 0x0026200A /* 32bppARGB */, img->data, &bitmap) == 0)
        {
            ok = drawImage(hdc, bitmap, 0, 0) == 0;
            dispose(bitmap);
        }
        getDC(hdc, &dc);
    }
    if (img) XDestroyImage(img);
    XCloseDisplay(dpy);
    return ok;
}
