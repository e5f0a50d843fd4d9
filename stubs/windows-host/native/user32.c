/* Stands in for user32.dll on Linux (.NET loads it as user32.dll.so): the functions LorbeLia
 * P/Invokes. The clipboard is a real store inside the process, with Windows' rules: open by one
 * window at a time, EmptyClipboard makes the opener the owner, only an owner sets data (the
 * store takes the memory), and the sequence number changes on every change. When a change is
 * closed, its text (or nothing) is handed on to the X11 desktop clipboard through xclip, where
 * DISPLAY and xclip exist, so other programs can paste it; the sequence number then also changes
 * when the desktop clipboard's text (read back through xclip -o) differs from what was handed on
 * or last seen there, as another program copied since. Message boxes are
 * written to stderr; taskbar flash and capture exclusion are accepted; windows are bare handles. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include "win32.h"

typedef void *HWND;
typedef void *HANDLE;
typedef int BOOL;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t last_window = 0x10000;

HWND CreateWindowExW(uint32_t ex_style, const WCHAR *class_name, const WCHAR *name, uint32_t style,
                     int x, int y, int width, int height, HWND parent, void *menu, void *instance, void *param)
{
    pthread_mutex_lock(&gate);
    HWND window = (HWND)(last_window += 4);
    pthread_mutex_unlock(&gate);
    return window;
}

BOOL DestroyWindow(HWND window) { return window != NULL; }

BOOL FlashWindowEx(void *info) { return info != NULL; }

BOOL SetWindowDisplayAffinity(HWND window, uint32_t affinity) { return window != NULL; }

int MessageBoxW(HWND owner, const WCHAR *text, const WCHAR *caption, uint32_t type)
{
    char *t = utf16_to_utf8(text), *c = utf16_to_utf8(caption);
    fprintf(stderr, "[%s] %s\n", c ? c : "", t ? t : "");
    free(t);
    free(c);
    return 1; /* IDOK */
}

/* ── clipboard ── */

#define SLOTS 32
#define NAMES 64
static struct { uint32_t format; HANDLE data; } slots[SLOTS];
static WCHAR *names[NAMES];
static int name_count, is_open;
static HWND opener, owner;
static uint32_t sequence = 1, opened_at;
static char *handed; /* the desktop clipboard's text as last handed on or seen; NULL before any */

/* Hands the text (UTF-8, NULL = empty) on to the desktop clipboard; xclip keeps serving it. */
static void publish(const char *text)
{
    if (!getenv("DISPLAY") || system("command -v xclip >/dev/null 2>&1") != 0) return;
    FILE *pipe = popen("xclip -selection clipboard -i >/dev/null 2>&1", "w");
    if (!pipe) return;
    if (text) fputs(text, pipe);
    pclose(pipe);
    pthread_mutex_lock(&gate);
    free(handed);
    handed = strdup(text ? text : "");
    pthread_mutex_unlock(&gate);
}

/* The desktop clipboard's text through xclip ("" when it holds none); NULL when it can't be run.
 * At most a second: when the program's own (Avalonia) window holds the desktop clipboard, its UI
 * thread, waiting here, can't answer, and "" then tells that something else was copied. */
static char *desktop_text(void)
{
    FILE *pipe = popen("timeout 1 xclip -selection clipboard -o 2>/dev/null", "r");
    if (!pipe) return NULL;
    size_t used = 0, size = 256;
    char *text = malloc(size);
    for (size_t n; text && (n = fread(text + used, 1, size - used - 1, pipe)) > 0;)
        if ((used += n) + 1 == size) text = realloc(text, size *= 2);
    if (text) text[used] = 0;
    pclose(pipe);
    return text;
}

static int same_name(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *b; a++, b++) {
        WCHAR x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y) return 0;
    }
    return *a == *b;
}

/* Registered formats are numbered from 0xC000 as in Windows; names ignore ASCII case. */
uint32_t RegisterClipboardFormatW(const WCHAR *name)
{
    uint32_t id = 0;
    if (!name || !*name) return 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < name_count && !id; i++)
        if (same_name(names[i], name)) id = 0xC000 + i;
    if (!id && name_count < NAMES) {
        size_t n = 0;
        while (name[n]) n++;
        names[name_count] = malloc((n + 1) * sizeof(WCHAR));
        if (names[name_count]) {
            memcpy(names[name_count], name, (n + 1) * sizeof(WCHAR));
            id = 0xC000 + name_count++;
        }
    }
    pthread_mutex_unlock(&gate);
    return id;
}

BOOL OpenClipboard(HWND window)
{
    pthread_mutex_lock(&gate);
    BOOL ok = !is_open || opener == window;
    if (ok && !is_open) opened_at = sequence;
    if (ok) { is_open = 1; opener = window; }
    pthread_mutex_unlock(&gate);
    return ok;
}

BOOL CloseClipboard(void)
{
    char *text = NULL;
    pthread_mutex_lock(&gate);
    BOOL ok = is_open, changed = ok && sequence != opened_at;
    for (int i = 0; changed && i < SLOTS; i++)
        if (slots[i].data && slots[i].format == 13 /* CF_UNICODETEXT */) text = utf16_to_utf8(slots[i].data);
    is_open = 0;
    opener = NULL;
    pthread_mutex_unlock(&gate);
    if (changed) publish(text);
    free(text);
    return ok;
}

BOOL EmptyClipboard(void)
{
    pthread_mutex_lock(&gate);
    BOOL ok = is_open;
    if (ok) {
        for (int i = 0; i < SLOTS; i++) {
            free(slots[i].data);
            slots[i].data = NULL;
            slots[i].format = 0;
        }
        owner = opener;
        sequence++;
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

HANDLE SetClipboardData(uint32_t format, HANDLE data)
{
    HANDLE result = NULL;
    pthread_mutex_lock(&gate);
    if (is_open && owner && format && data) {
        int slot = -1;
        for (int i = 0; i < SLOTS; i++)
            if (slots[i].data && slots[i].format == format) { slot = i; break; }
        for (int i = 0; i < SLOTS && slot < 0; i++)
            if (!slots[i].data) slot = i;
        if (slot >= 0) {
            free(slots[slot].data);
            slots[slot].format = format;
            slots[slot].data = result = data;
            sequence++;
        }
    }
    pthread_mutex_unlock(&gate);
    return result;
}

HANDLE GetClipboardData(uint32_t format)
{
    HANDLE result = NULL;
    pthread_mutex_lock(&gate);
    for (int i = 0; is_open && i < SLOTS && !result; i++)
        if (slots[i].data && slots[i].format == format) result = slots[i].data;
    pthread_mutex_unlock(&gate);
    return result;
}

uint32_t GetClipboardSequenceNumber(void)
{
    pthread_mutex_lock(&gate);
    char *now = handed ? desktop_text() : NULL;
    if (now && strcmp(now, handed) != 0) {
        sequence++;
        free(handed);
        handed = now;
        now = NULL;
    }
    free(now);
    uint32_t value = sequence;
    pthread_mutex_unlock(&gate);
    return value;
}
