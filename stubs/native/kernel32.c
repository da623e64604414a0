/* Stand-in for the kernel32 functions that ObroVia (IniFile) and Calravan (Program) call through
   DllImport, which Mono does not have: GetPrivateProfileString and WritePrivateProfileString do
   the real INI reading and writing (sections and keys matched without regard to case), and
   GetConsoleWindow answers whether the process has a terminal. Built into libkernel32.so. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef struct { char *data; size_t len, cap; } buffer;

static void put(buffer *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->data = realloc(b->data, b->cap);
    }
    memcpy(b->data + b->len, s, n);
    b->len += n;
    b->data[b->len] = 0;
}

/* Writes "key=val" with its end of line at pos, on a line of its own. */
static void insert_entry(buffer *b, size_t pos, const char *key, const char *val)
{
    buffer line = {0};
    if (pos > 0 && b->data[pos - 1] != '\n') put(&line, "\n", 1);
    put(&line, key, strlen(key));
    put(&line, "=", 1);
    put(&line, val, strlen(val));
    put(&line, "\n", 1);
    put(b, line.data, line.len);
    memmove(b->data + pos + line.len, b->data + pos, b->len - line.len - pos);
    memcpy(b->data + pos, line.data, line.len);
    free(line.data);
}

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    buffer b = {0};
    char chunk[4096];
    size_t n;
    if (!f) return NULL;
    put(&b, "", 0);
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) put(&b, chunk, n);
    fclose(f);
    *len = b.len;
    return b.data;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* 1 when the line is a section header, with *match telling whether it names section. */
static int header(const char *s, const char *e, const char *section, int *match)
{
    const char *close;
    trim(&s, &e);
    if (s == e || *s != '[' || !(close = memchr(s, ']', e - s))) return 0;
    s++;
    trim(&s, &close);
    *match = same(s, close, section);
    return 1;
}

/* The start of the value when the line holds key, else NULL; *vend is set to its end. */
static const char *entry(const char *s, const char *e, const char *key, const char **vend)
{
    const char *eq = memchr(s, '=', e - s), *ke = eq, *vs;
    if (!eq) return NULL;
    trim(&s, &ke);
    if (!same(s, ke, key)) return NULL;
    vs = eq + 1;
    *vend = e;
    trim(&vs, vend);
    return vs;
}

static const char *line_end(const char *line, const char *end)
{
    const char *nl = memchr(line, '\n', end - line);
    return nl ? nl : end;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    const char *value = def ? def : "", *vend = value + strlen(value);
    size_t len = 0;
    char *text = section && key && path ? read_file(path, &len) : NULL;
    const char *line, *end, *ve, *vs;
    int in = 0, match, n = 0;
    for (line = text; text && line < text + len; line = end + 1) {
        end = line_end(line, text + len);
        if (header(line, end, section, &match)) in = match;
        else if (in && (vs = entry(line, end, key, &ve))) {
            value = vs;
            vend = ve;
            break;
        }
    }
    if (size > 0) {
        n = (int)(vend - value) < size - 1 ? (int)(vend - value) : size - 1;
        memcpy(ret, value, n);
        ret[n] = 0;
    }
    free(text);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    size_t len = 0, insert = 0;
    char *text;
    const char *line, *end, *next, *ve, *s, *e;
    buffer out = {0};
    int in = 0, found = 0, done = 0, match;
    FILE *f;
    if (!section || !key || !path) return 0;
    if (!val) val = "";
    text = read_file(path, &len);
    put(&out, "", 0);
    for (line = text; text && line < text + len; line = next) {
        end = line_end(line, text + len);
        next = end < text + len ? end + 1 : end;
        if (header(line, end, section, &match)) {
            if (in && !done) {
                insert_entry(&out, insert, key, val);
                done = 1;
            }
            in = match;
            found |= match;
        } else if (in && !done && entry(line, end, key, &ve)) {
            put(&out, line, (const char *)memchr(line, '=', end - line) + 1 - line);
            put(&out, val, strlen(val));
            put(&out, end > line && end[-1] == '\r' ? "\r" : "", end > line && end[-1] == '\r');
            put(&out, "\n", next > end);
            done = 1;
            continue;
        }
        put(&out, line, next - line);
        s = line;
        e = end;
        trim(&s, &e);
        if (in && s < e) insert = out.len;
    }
    if (in && !done) insert_entry(&out, insert, key, val);
    else if (!found) {
        if (out.len > 0 && out.data[out.len - 1] != '\n') put(&out, "\n", 1);
        put(&out, "[", 1);
        put(&out, section, strlen(section));
        put(&out, "]\n", 2);
        insert_entry(&out, out.len, key, val);
    }
    free(text);
    f = fopen(path, "wb");
    if (f) {
        done = fwrite(out.data, 1, out.len, f) == out.len;
        done &= fclose(f) == 0;
    }
    free(out.data);
    return f && done;
}

intptr_t GetConsoleWindow(void)
{
    return isatty(STDOUT_FILENO) ? (intptr_t)getpid() : 0;
}
