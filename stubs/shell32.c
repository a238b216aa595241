/* STAND-IN for shell32.dll's ShellExecuteExW, which this machine lacks. The start command builds it
 * into libshell32.so on LD_LIBRARY_PATH, where Mono's DllImport("shell32.dll") finds it. For the
 * "properties" verb it prints the file's path, size and modification time instead of a dialog;
 * other verbs are refused. The struct follows SHELLEXECUTEINFOW; strings are UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct {
    int32_t cbSize;
    uint32_t fMask;
    void *hwnd;
    const uint16_t *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int32_t nShow;
    void *hInstApp, *lpIDList;
    const uint16_t *lpClass;
    void *hkeyClass;
    uint32_t dwHotKey;
    void *hIcon, *hProcess;
} SHELLEXECUTEINFOW;

/* UTF-16 to UTF-8 */
static void utf8(const uint16_t *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int ShellExecuteExW(SHELLEXECUTEINFOW *info) {
    char verb[64], file[4096], when[64];
    struct stat st;
    utf8(info->lpVerb, verb, sizeof verb);
    utf8(info->lpFile, file, sizeof file);
    if (strcmp(verb, "properties") != 0 || stat(file, &st) != 0) return 0;
    strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", localtime(&st.st_mtime));
    printf("[shell32 stub] properties: %s\n  size: %lld bytes\n  modified: %s\n", file, (long long)st.st_size, when);
    fflush(stdout);
    return 1;
}
