/*
 * Stand-in for draderex_virtual_camera_filter_x64.dll, the product's DirectShow virtual camera (a device driver that
 * cannot be had here). It offers the three sender exports that VirtualCameraOutputService calls and keeps the frames it
 * is sent where a person can see them: the latest frame is written as a BMP image to
 * <temp folder>/draderex_virtual_camera.bmp (%TEMP% on Windows, else $TMPDIR or /tmp) on the first frame, every 30th frame
 * (about once a second) and when the sender closes. Frames are BGR24 with rows bottom-up, which is the BMP layout.
 * On Windows, DllRegisterServer/DllUnregisterServer (called by regsvr32) write/remove the registry entries that
 * VirtualCameraRepairService.IsRegistered reads. It is no DirectShow filter: other programs do not list it as a camera.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef struct {
    int width, height;
    unsigned long frames;
    unsigned char *pixels;
} Sender;

static void put32(unsigned char *p, uint32_t v) { p[0] = v & 255; p[1] = (v >> 8) & 255; p[2] = (v >> 16) & 255; p[3] = v >> 24; }

static void save_frame(const Sender *s)
{
#ifdef _WIN32
    const char *dir = getenv("TEMP");
#else
    const char *dir = getenv("TMPDIR");
#endif
    if (!dir || !*dir) dir = "/tmp";
    char path[1024], part[1040];
    snprintf(path, sizeof path, "%s/draderex_virtual_camera.bmp", dir);
    snprintf(part, sizeof part, "%s.part", path);

    /* Widths are multiples of four, so BGR24 rows need no padding. */
    uint32_t size = (uint32_t)s->width * (uint32_t)s->height * 3;
    unsigned char header[54] = { 'B', 'M' };
    put32(header + 2, 54 + size);
    put32(header + 10, 54);
    put32(header + 14, 40);
    put32(header + 18, (uint32_t)s->width);
    put32(header + 22, (uint32_t)s->height);
    header[26] = 1;
    header[28] = 24;
    put32(header + 34, size);

    FILE *f = fopen(part, "wb");
    if (!f) return;
    int ok = fwrite(header, 1, sizeof header, f) == sizeof header && fwrite(s->pixels, 1, size, f) == size;
    if (fclose(f) != 0 || !ok) { remove(part); return; }
    remove(path);
    rename(part, path);
}

EXPORT void *DraderexLive_CreateUnitySender(int width, int height, float fps)
{
    (void)fps;
    if (width < 1 || height < 1) return NULL;
    Sender *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->width = width;
    s->height = height;
    s->pixels = calloc((size_t)width * height, 3);
    if (!s->pixels) { free(s); return NULL; }
    return s;
}

EXPORT void DraderexLive_SendBGR24Frame(void *sender, const void *bgr24)
{
    Sender *s = sender;
    if (!s || !bgr24) return;
    memcpy(s->pixels, bgr24, (size_t)s->width * s->height * 3);
    if (s->frames++ % 30 == 0) save_frame(s);
}

EXPORT void DraderexLive_CloseUnitySender(void *sender)
{
    Sender *s = sender;
    if (!s) return;
    if (s->frames > 0) save_frame(s);
    free(s->pixels);
    free(s);
}

#ifdef _WIN32
/* The keys VirtualCameraRepairService.IsRegistered reads: the camera CLSID's default value holds this DLL's path,
 * and an instance under the video input device category names the camera CLSID. */
#define CAMERA_CLSID L"{6D2A9B9C-2F30-4A4A-8D8F-4C8D9A3C9B71}"
#define CAMERA_KEY L"CLSID\\" CAMERA_CLSID
#define INSTANCE_KEY L"CLSID\\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\Instance\\" CAMERA_CLSID

static HINSTANCE module;

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, LPVOID reserved)
{
    (void)reserved;
    if (reason == DLL_PROCESS_ATTACH) module = instance;
    return TRUE;
}

static LONG set_string(const wchar_t *key, const wchar_t *name, const wchar_t *value)
{
    return RegSetKeyValueW(HKEY_CLASSES_ROOT, key, name, REG_SZ, value, (DWORD)((wcslen(value) + 1) * sizeof(wchar_t)));
}

EXPORT HRESULT __stdcall DllRegisterServer(void)
{
    wchar_t path[MAX_PATH];
    DWORD length = GetModuleFileNameW(module, path, MAX_PATH);
    if (length == 0 || length == MAX_PATH) return E_FAIL;
    LONG result = set_string(CAMERA_KEY, NULL, path);
    if (result == ERROR_SUCCESS) result = set_string(INSTANCE_KEY, L"CLSID", CAMERA_CLSID);
    if (result == ERROR_SUCCESS) result = set_string(INSTANCE_KEY, L"FriendlyName", L"DRADEREX Virtual Camera");
    return HRESULT_FROM_WIN32(result);
}

EXPORT HRESULT __stdcall DllUnregisterServer(void)
{
    LONG a = RegDeleteTreeW(HKEY_CLASSES_ROOT, INSTANCE_KEY);
    LONG b = RegDeleteTreeW(HKEY_CLASSES_ROOT, CAMERA_KEY);
    return (a == ERROR_SUCCESS || a == ERROR_FILE_NOT_FOUND) && (b == ERROR_SUCCESS || b == ERROR_FILE_NOT_FOUND)
        ? S_OK : HRESULT_FROM_WIN32(a != ERROR_SUCCESS ? a : b);
}
#endif
