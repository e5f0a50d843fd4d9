/* Stand-in for the macOS Objective-C runtime (/usr/lib/libobjc.dylib) on Linux, built by
 * MacHost.targets as libobjc.so beside the Mac program. It answers the messages
 * LorbeLia.Mac.Platform sends to AppKit:
 *   NSPasteboard generalPasteboard, changeCount, clearContents, setString:forType: - the pasteboard
 *     is the file "pasteboard" (its text), "types" (its other types) and "changecount" in the 0700
 *     folder $XDG_RUNTIME_DIR/lorbelia-mac-host (or /tmp/lorbelia-mac-host-<uid>); its text is also
 *     handed on to the X11 desktop clipboard through xclip, where DISPLAY and xclip exist;
 *   NSString stringWithUTF8String: - a copy, wiped and freed when its autorelease pool pops;
 *   NSWindow setSharingType: - X11 has no capture exclusion, so the request is reported on stderr. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static char pasteboard_class, string_class, general_pasteboard;
static char **pool;
static size_t pool_len, pool_cap;

static void file_path(char *out, size_t size, const char *name)
{
    char dir[512];
    const char *runtime = getenv("XDG_RUNTIME_DIR");
    if (runtime && *runtime) snprintf(dir, sizeof dir, "%s/lorbelia-mac-host", runtime);
    else snprintf(dir, sizeof dir, "/tmp/lorbelia-mac-host-%d", (int)getuid());
    mkdir(dir, 0700);
    snprintf(out, size, "%s/%s", dir, name);
}

static int write_file(const char *name, const char *text, int append)
{
    char path[600];
    file_path(path, sizeof path, name);
    int fd = open(path, O_WRONLY | O_CREAT | (append ? O_APPEND : O_TRUNC), 0600);
    if (fd < 0) return 0;
    size_t len = strlen(text);
    int ok = write(fd, text, len) == (ssize_t)len;
    return close(fd) == 0 && ok;
}

/* Starts at 1: a change count of 0 means "unknown" to the program. */
static long change_count(long add)
{
    char path[600], text[32];
    long count = 1;
    file_path(path, sizeof path, "changecount");
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%ld", &count) != 1) count = 1; fclose(f); }
    if (add) { count += add; snprintf(text, sizeof text, "%ld\n", count); write_file("changecount", text, 0); }
    return count;
}

void *objc_getClass(const char *name)
{
    if (!strcmp(name, "NSPasteboard")) return &pasteboard_class;
    if (!strcmp(name, "NSString")) return &string_class;
    return NULL;
}

/* Selectors are interned: the same name always gives the same pointer, kept for good. */
void *sel_registerName(const char *name)
{
    static char *names[64];
    int i = 0;
    for (; i < 64 && names[i]; i++) if (!strcmp(names[i], name)) return names[i];
    return i < 64 ? (names[i] = strdup(name)) : strdup(name);
}

void *objc_autoreleasePoolPush(void) { return (void *)pool_len; }

void objc_autoreleasePoolPop(void *mark)
{
    while (pool_len > (size_t)mark) {
        char *s = pool[--pool_len];
        memset(s, 0, strlen(s));
        free(s);
    }
}

/* Hands the text on to the desktop clipboard, so other programs can paste it; xclip keeps serving it. */
static void publish(const char *text)
{
    if (!getenv("DISPLAY") || system("command -v xclip >/dev/null 2>&1") != 0) return;
    FILE *pipe = popen("xclip -selection clipboard -i >/dev/null 2>&1", "w");
    if (!pipe) return;
    fputs(text, pipe);
    pclose(pipe);
}

/* Every message the program sends has at most two pointer-sized arguments. */
void *objc_msgSend(void *self, const char *sel, void *a, void *b)
{
    if (self == &pasteboard_class && !strcmp(sel, "generalPasteboard")) return &general_pasteboard;
    if (self == &string_class && !strcmp(sel, "stringWithUTF8String:")) {
        if (pool_len == pool_cap) pool = realloc(pool, (pool_cap = pool_cap * 2 + 8) * sizeof *pool);
        return pool[pool_len++] = strdup(a);
    }
    if (self == &general_pasteboard) {
        if (!strcmp(sel, "changeCount")) return (void *)change_count(0);
        if (!strcmp(sel, "clearContents")) {
            write_file("pasteboard", "", 0);
            write_file("types", "", 0);
            publish("");
            return (void *)change_count(1);
        }
        if (!strcmp(sel, "setString:forType:")) {
            if (!strcmp(b, "public.utf8-plain-text")) {
                publish(a);
                return (void *)(long)write_file("pasteboard", a, 0);
            }
            return (void *)(long)(write_file("types", b, 1) && write_file("types", "\n", 1));
        }
    }
    if (!strcmp(sel, "setSharingType:")) {
        fprintf(stderr, "[mac-host] window %p sharingType=%ld (%s)\n", self, (long)a,
                a ? "capture allowed" : "keep out of captures: not possible on X11");
        return NULL;
    }
    fprintf(stderr, "[mac-host] objc stand-in: unhandled message %s\n", sel);
    return NULL;
}
