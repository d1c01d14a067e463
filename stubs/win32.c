/* Stand-in for Windows (user32.dll, gdi32.dll, kernel32.dll): just the functions that NativeMethods
   declares, so that the program's own code runs under Mono and can be driven from standard input.
   One event a line: down VK, up VK, key VK, mouse MSG X Y, layout jp|us, focus password|text.
   Built as libuser32.so; the dllmap PelvoLin.exe.config points the three DLL names at it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef intptr_t (*HookProc)(int code, intptr_t w, void *l);
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyboardHookData;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseHookData;
typedef struct { int32_t x, y; } PointSize;
typedef struct { uint8_t op, flags, alpha, format; } Blend;

static HookProc keyHook, mouseHook;
static pthread_t reader;
static int started, held[256], jp, password;

static uint32_t now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000); }
static int is_held(int vk) { return vk >= 0 && vk < 256 && held[vk]; }

short GetAsyncKeyState(int vk)
{
    int down = is_held(vk);
    if (vk >= 0x10 && vk <= 0x12) down |= is_held(0xA0 + (vk - 0x10) * 2) | is_held(0xA1 + (vk - 0x10) * 2);
    if (vk >= 0xA0 && vk <= 0xA5) down |= is_held(0x10 + (vk - 0xA0) / 2);
    return down ? (short)0x8000 : 0;
}

static void key_event(int vk, int up)
{
    int alt = GetAsyncKeyState(0x12) != 0;
    if (!up) held[vk] = 1;
    KeyboardHookData d = { (uint32_t)vk, 0, (up ? 0x80u : 0) | (alt ? 0x20u : 0), now_ms(), 0 };
    if (up) held[vk] = 0;
    if (keyHook) keyHook(0, (up ? 0x101 : 0x100) + (alt ? 4 : 0), &d);
}

/* Numbers are hex with 0x, or decimal. */
static int number(const char *s, long *v)
{
    char *end;
    int hex = !strncmp(s, "0x", 2);
    *v = strtol(s + 2 * hex, &end, hex ? 16 : 10);
    return end != s + 2 * hex && *end == 0;
}

/* One event line, as the reader thread gets it from standard input. */
void stub_event(const char *text)
{
    char line[256], *w[5], *save;
    int n = 0;
    long a, x, y;
    snprintf(line, sizeof line, "%s", text);
    for (char *t = strtok_r(line, " \t\r\n", &save); t && n < 5; t = strtok_r(0, " \t\r\n", &save)) w[n++] = t;
    if (n == 0) return;
    if (n == 2 && !strcmp(w[0], "layout") && (!strcmp(w[1], "jp") || !strcmp(w[1], "us"))) jp = w[1][0] == 'j';
    else if (n == 2 && !strcmp(w[0], "focus") && (!strcmp(w[1], "password") || !strcmp(w[1], "text"))) password = w[1][0] == 'p';
    else if (n == 2 && (!strcmp(w[0], "down") || !strcmp(w[0], "up") || !strcmp(w[0], "key")) && number(w[1], &a) && a >= 0 && a < 256) {
        if (w[0][0] != 'u') key_event((int)a, 0);
        if (w[0][0] != 'd') key_event((int)a, 1);
    }
    else if (n == 4 && !strcmp(w[0], "mouse") && number(w[1], &a) && number(w[2], &x) && number(w[3], &y)) {
        MouseHookData d = { (int32_t)x, (int32_t)y, 0, 0, now_ms(), 0 };
        if (mouseHook) mouseHook(0, a, &d);
    }
    else fprintf(stderr, "stub: skipped line: %.*s\n", (int)strcspn(text, "\r\n"), text);
}

static void *read_events(void *unused)
{
    char line[256];
    while (fgets(line, sizeof line, stdin)) stub_event(line);
    return unused;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, unsigned tid)
{
    if (!module || (id != 13 && id != 14)) return 0;
    if (id == 13) keyHook = proc; else mouseHook = proc;
    if (!started) started = !pthread_create(&reader, 0, read_events, 0);
    return (void *)(intptr_t)id;
}
int UnhookWindowsHookEx(void *h)
{
    if ((intptr_t)h == 13) keyHook = 0;
    else if ((intptr_t)h == 14) mouseHook = 0;
    else return 0;
    return 1;
}
intptr_t CallNextHookEx(void *h, int code, intptr_t w, void *l) { return 0; }

/* The character that the key types without Shift, in the US or the Japanese layout. */
unsigned MapVirtualKey(unsigned code, unsigned type)
{
    static const char numpad[] = "0123456789*+\0-./";
    if (type != 2) return 0;
    if ((code >= 'A' && code <= 'Z') || (code >= '0' && code <= '9') || code == ' ') return code;
    if (code >= 0x60 && code <= 0x6F) return (unsigned char)numpad[code - 0x60];
    if (code >= 0xBA && code <= 0xC0) return (unsigned char)(jp ? ":;,-./@" : ";=,-./`")[code - 0xBA];
    if (code >= 0xDB && code <= 0xDE) return (unsigned char)(jp ? "[\\]^" : "[\\]'")[code - 0xDB];
    return code == 0xE2 ? '\\' : 0;
}
void *GetKeyboardLayout(unsigned tid) { return (void *)(intptr_t)(jp ? 0x04110411 : 0x04090409); }
void *GetForegroundWindow(void) { return (void *)1; }
unsigned GetWindowThreadProcessId(void *h, void *pid) { return 1; }
void *GetModuleHandle(const char *name) { return (void *)0x400000; }
int SetProcessDpiAwarenessContext(void *v) { return 1; }
int SetProcessWorkingSetSize(void *p, void *min, void *max) { return 1; }
/* Asked by the UIAutomationClient stand-in: is the focused element a password field? */
int stub_focus_is_password(void) { return password; }

void *GetDC(void *h) { return (void *)1; }
int ReleaseDC(void *h, void *dc) { return 1; }
/* A memory DC is one slot: the object selected into it. */
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(void *)); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *o) { void *old = *(void **)dc; *(void **)dc = o; return old; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned f) { return 1; }

/* Under Mono, Bitmap.GetHbitmap hands back a libgdiplus bitmap. */
static void *gdiplus(const char *name)
{
    void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    return lib ? dlsym(lib, name) : 0;
}
int DeleteObject(void *o)
{
    int (*dispose)(void *) = (int (*)(void *))gdiplus("GdipDisposeImage");
    return o && dispose && dispose(o) == 0;
}

int UpdateLayeredWindow(void *h, void *dst, PointSize *pt, PointSize *sz, void *src, PointSize *sp, int key, Blend *b, int flags)
{
    static struct { void *h; int n; } frames[16];
    static const struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } png = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0, 0, 0xF8, 0x1E, 0xF3, 0x2E } };
    const char *dir = getenv("LAYER_FRAMES");
    fprintf(stderr, "layer %lu at %d,%d size %dx%d alpha %d\n", (unsigned long)(uintptr_t)h, pt->x, pt->y, sz->x, sz->y, b->alpha);
    if (dir && *dir && src && *(void **)src) {
        int i = 0, (*save)(void *, const uint16_t *, const void *, const void *) = (int (*)(void *, const uint16_t *, const void *, const void *))gdiplus("GdipSaveImageToFile");
        char path[1024];
        uint16_t wide[1024];
        while (i < 15 && frames[i].h && frames[i].h != h) i++;
        frames[i].h = h;
        snprintf(path, sizeof path, "%s/layer-%lu-%d.png", dir, (unsigned long)(uintptr_t)h, ++frames[i].n);
        for (i = 0; path[i]; i++) wide[i] = (unsigned char)path[i];
        wide[i] = 0;
        if (!save || save(*(void **)src, wide, &png, 0) != 0) fprintf(stderr, "stub: could not save %s\n", path);
    }
    return 1;
}
