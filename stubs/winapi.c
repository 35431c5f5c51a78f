/* Stand-in for the Windows libraries user32.dll, rasapi32.dll and kernel32.dll: only the entry points that DordeVia calls. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

static size_t wlen(const wchar *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

/* RegisterWindowMessage: the same id (0xC000 to 0xFFFF) for the same name, within this process. */
static wchar *names[0x4000];
static int registered;

static int wsame(const wchar *a, const wchar *b, size_t n, size_t m)
{
    if (n != m) return 0;
    for (size_t i = 0; i < n; i++) {
        wchar x = a[i] < 128 && a[i] >= 'A' && a[i] <= 'Z' ? a[i] + 32 : a[i];
        wchar y = b[i] < 128 && b[i] >= 'A' && b[i] <= 'Z' ? b[i] + 32 : b[i];
        if (x != y) return 0;
    }
    return 1;
}

unsigned int RegisterWindowMessageW(const wchar *name)
{
    size_t n = wlen(name);
    if (n == 0) return 0;
    for (int i = 0; i < registered; i++) if (wsame(names[i], name, wlen(names[i]), n)) return 0xC000 + i;
    if (registered == 0x4000) return 0;
    names[registered] = malloc((n + 1) * sizeof(wchar));
    memcpy(names[registered], name, (n + 1) * sizeof(wchar));
    return 0xC000 + registered++;
}

/* No window messages cross processes here. */
int PostMessage(void *window, int message, void *wparam, void *lparam) { return 0; }

/* This machine has no Windows VPN connections. */
unsigned int RasEnumConnectionsW(void *connections, uint32_t *size, uint32_t *count) { *count = 0; return 0; }

/* The INI file, read as UTF-8 into UTF-16, or NULL. */
static wchar *load(const wchar *file, size_t *length)
{
    char path[4096]; size_t p = 0;
    for (size_t i = 0; file && file[i] && p < sizeof path - 4; i++) {
        unsigned c = file[i];
        if (c < 0x80) path[p++] = c;
        else if (c < 0x800) { path[p++] = 0xC0 | c >> 6; path[p++] = 0x80 | (c & 0x3F); }
        else { path[p++] = 0xE0 | c >> 12; path[p++] = 0x80 | (c >> 6 & 0x3F); path[p++] = 0x80 | (c & 0x3F); }
    }
    path[p] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); long size = ftell(f); fseek(f, 0, SEEK_SET);
    unsigned char *raw = malloc(size + 1);
    size = fread(raw, 1, size, f); fclose(f);
    wchar *text = malloc((size + 1) * sizeof(wchar)); size_t n = 0;
    for (long i = 0; i < size;) {
        unsigned c = raw[i++];
        if (c >= 0xE0 && i + 1 < size) { c = (c & 0x0F) << 12 | (raw[i] & 0x3F) << 6 | (raw[i + 1] & 0x3F); i += 2; }
        else if (c >= 0xC0 && i < size) { c = (c & 0x1F) << 6 | (raw[i++] & 0x3F); }
        if (!(n == 0 && c == 0xFEFF)) text[n++] = c;
    }
    free(raw);
    *length = n;
    return text;
}

static int blank(wchar c) { return c == ' ' || c == '\t' || c == '\r'; }

/* Next line of text from *at: start and end with blanks trimmed. */
static int line(const wchar *text, size_t length, size_t *at, size_t *start, size_t *end)
{
    if (*at >= length) return 0;
    size_t s = *at, e = s;
    while (e < length && text[e] != '\n') e++;
    *at = e + 1;
    while (s < e && blank(text[s])) s++;
    while (e > s && blank(text[e - 1])) e--;
    *start = s; *end = e;
    return 1;
}

/* Section names, each NUL-terminated, with a final NUL; when they don't fit, truncated and size - 2 returned. */
unsigned int GetPrivateProfileSectionNamesW(wchar *buffer, uint32_t size, const wchar *file)
{
    if (!buffer || size == 0) return 0;
    size_t length, at = 0, s, e, used = 0;
    wchar *text = load(file, &length);
    if (size < 2 || !text) { buffer[0] = 0; if (size > 1) buffer[1] = 0; free(text); return 0; }
    while (line(text, length, &at, &s, &e)) {
        if (e - s < 2 || text[s] != '[' || text[e - 1] != ']') continue;
        s++; e--;
        if (used + (e - s) + 2 > size) {
            size_t room = size - 2 > used ? size - 2 - used : 0;
            memcpy(buffer + used, text + s, room * sizeof(wchar));
            buffer[size - 2] = 0; buffer[size - 1] = 0;
            free(text);
            return size - 2;
        }
        memcpy(buffer + used, text + s, (e - s) * sizeof(wchar));
        used += e - s;
        buffer[used++] = 0;
    }
    buffer[used] = 0;
    free(text);
    return used;
}

/* A key's value (blanks and surrounding quotes removed) or the fallback; truncated to size - 1 characters. */
unsigned int GetPrivateProfileStringW(const wchar *section, const wchar *key, const wchar *fallback, wchar *buffer, uint32_t size, const wchar *file)
{
    if (!buffer || size == 0) return 0;
    size_t length = 0, at = 0, s, e;
    wchar *text = load(file, &length);
    static const wchar empty[1];
    const wchar *value = fallback ? fallback : empty;
    size_t n = wlen(fallback);
    while (fallback && n > 0 && fallback[n - 1] == ' ') n--;
    int inside = 0;
    while (text && line(text, length, &at, &s, &e)) {
        if (e > s && text[s] == '[') { inside = e - s >= 2 && text[e - 1] == ']' && wsame(text + s + 1, section, e - s - 2, wlen(section)); continue; }
        if (!inside || s == e || text[s] == ';') continue;
        size_t eq = s;
        while (eq < e && text[eq] != '=') eq++;
        if (eq == e) continue;
        size_t k = eq;
        while (k > s && blank(text[k - 1])) k--;
        if (!wsame(text + s, key, k - s, wlen(key))) continue;
        size_t v = eq + 1;
        while (v < e && blank(text[v])) v++;
        if (e - v >= 2 && (text[v] == '"' || text[v] == '\'') && text[e - 1] == text[v]) { v++; e--; }
        value = text + v; n = e - v;
        break;
    }
    if (n > size - 1) n = size - 1;
    memcpy(buffer, value, n * sizeof(wchar));
    buffer[n] = 0;
    free(text);
    return n;
}
