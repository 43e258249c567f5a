/* Stand-in for the two Windows kernel32 profile functions that IniFile.cs imports, which Mono
 * on Linux does not have. Built into libkernel32.so beside the exe, where Mono's DllImport of
 * "kernel32" finds it. Sections and keys match without regard to case, as on Windows. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *text;
    if (!f)
        return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(1, n + 1);
    if (fread(text, 1, n, f) != (size_t)n)
        text[0] = 0;
    fclose(f);
    return text;
}

/* Copies s[0..len) without surrounding blanks into out (size bytes). */
static void trimmed(const char *s, size_t len, char *out, size_t size)
{
    while (len > 0 && isspace((unsigned char)*s)) { s++; len--; }
    while (len > 0 && isspace((unsigned char)s[len - 1])) len--;
    if (len >= size) len = size - 1;
    memcpy(out, s, len);
    out[len] = 0;
}

/* Walks the lines of text. Returns the offset of the line holding key in section (or, with key
 * NULL, the offset just past the section's last non-blank line), or -1. *section_found tells
 * whether the section exists at all. */
static long find(const char *text, const char *section, const char *key, int *section_found)
{
    char name[256];
    int in_section = 0;
    long end_of_section = -1;
    const char *line = text;
    *section_found = 0;
    while (*line)
    {
        const char *eol = strchr(line, '\n');
        size_t len = eol ? (size_t)(eol - line) : strlen(line);
        const char *next = eol ? eol + 1 : line + len;
        trimmed(line, len, name, sizeof name);
        if (name[0] == '[')
        {
            char *close = strchr(name, ']');
            if (close) *close = 0;
            in_section = strcasecmp(name + 1, section) == 0;
            if (in_section) { *section_found = 1; end_of_section = next - text; }
        }
        else if (in_section && name[0])
        {
            char *eq = strchr(name, '=');
            end_of_section = next - text;
            if (key && eq)
            {
                char k[256];
                trimmed(name, eq - name, k, sizeof k);
                if (strcasecmp(k, key) == 0)
                    return line - text;
            }
        }
        line = next;
    }
    return key ? -1 : end_of_section;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *text = read_file(path);
    int found;
    long at = find(text, section, key, &found);
    if (at >= 0)
    {
        const char *eq = strchr(text + at, '=');
        const char *eol = strchr(eq, '\n');
        trimmed(eq + 1, eol ? (size_t)(eol - eq - 1) : strlen(eq + 1), ret, size);
    }
    else
        trimmed(def ? def : "", def ? strlen(def) : 0, ret, size);
    free(text);
    return (int)strlen(ret);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *path)
{
    char *text = read_file(path);
    int found;
    long at = find(text, section, key, &found);
    long cut_end;
    FILE *f;
    if (at >= 0)
    {
        const char *eol = strchr(text + at, '\n');
        cut_end = eol ? (eol - text) + 1 : (long)strlen(text);
    }
    else if (found)
        at = cut_end = find(text, section, NULL, &found);
    else
        at = cut_end = (long)strlen(text);
    f = fopen(path, "wb");
    if (!f) { free(text); return 0; }
    fwrite(text, 1, at, f);
    if (at > 0 && text[at - 1] != '\n')
        fputs("\n", f);
    if (!found)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, val ? val : "");
    fputs(text + cut_end, f);
    fclose(f);
    free(text);
    return 1;
}
