/* Stand-in for the three profile (ini file) functions of Windows' kernel32 that IniFileAction
 * calls; kernel32 itself does not exist here. The build makes libkernel32.so of it beside
 * Launcher.exe, where Mono looks for "kernel32". Section and key names compare without case;
 * a null section, key or value never reaches here (Mono's VBByRefStr marshalling), so those
 * forms are not handled. */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long size;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    text = malloc(size + 1);
    text[fread(text, 1, size, f)] = '\0';
    fclose(f);
    return text;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* A "[name]" line: is it the section asked for? */
static int is_section(char *line, const char *section)
{
    char *end = strchr(line, ']');
    if (end != NULL)
        *end = '\0';
    return strcasecmp(trim(line + 1), section) == 0;
}

/* The key's value in the section, or the default, copied into the caller's buffer; returns the
 * length copied, without the terminator. */
int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                             char *returned, int size, const char *file)
{
    char *text = read_all(file), *save = NULL, *line, *eq;
    const char *found = def;
    int in = 0, n;
    for (line = text ? strtok_r(text, "\r\n", &save) : NULL; line; line = strtok_r(NULL, "\r\n", &save))
    {
        line = trim(line);
        if (*line == '[')
            in = is_section(line, section);
        else if (in && *line != ';' && (eq = strchr(line, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(line), key) == 0)
            {
                found = trim(eq + 1);
                break;
            }
        }
    }
    n = (int)strlen(found);
    if (n > size - 1)
        n = size - 1;
    memcpy(returned, found, n);
    returned[n] = '\0';
    free(text);
    return n;
}

/* Writes the section's new entries: key=value, or each of a \0-separated key=value block. */
static void put_entries(FILE *out, const char *key, const char *value, const char *block)
{
    if (block == NULL)
        fprintf(out, "%s=%s\n", key, value);
    else
        for (; *block; block += strlen(block) + 1)
            fprintf(out, "%s\n", block);
}

/* Rewrites the file with key=value set in the section, or with the section's keys replaced by
 * the block, creating the section and the file as needed. */
static int write_profile(const char *section, const char *key, const char *value,
                         const char *block, const char *file)
{
    char *text = read_all(file), *save = NULL, *line, *eq, *buf = NULL;
    size_t len = 0;
    int in = 0, done = 0;
    FILE *out = open_memstream(&buf, &len);
    for (line = text ? strtok_r(text, "\r\n", &save) : NULL; line; line = strtok_r(NULL, "\r\n", &save))
    {
        line = trim(line);
        if (*line == '[')
        {
            if (in && !done)
            {
                put_entries(out, key, value, block);
                done = 1;
            }
            fprintf(out, "%s\n", line);
            in = is_section(line, section);
            continue;
        }
        if (in && block != NULL)
            continue;
        if (in && (eq = strchr(line, '=')) != NULL)
        {
            size_t klen = eq - line;
            while (klen > 0 && isspace((unsigned char)line[klen - 1]))
                klen--;
            if (klen == strlen(key) && strncasecmp(line, key, klen) == 0)
            {
                if (!done)
                    put_entries(out, key, value, block);
                done = 1;
                continue;
            }
        }
        fprintf(out, "%s\n", line);
    }
    if (!done)
    {
        if (!in)
            fprintf(out, "[%s]\n", section);
        put_entries(out, key, value, block);
    }
    fclose(out);
    free(text);
    FILE *f = fopen(file, "wb");
    if (f == NULL)
    {
        free(buf);
        return 0;
    }
    fwrite(buf, 1, len, f);
    fclose(f);
    free(buf);
    return 1;
}

int WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file)
{
    return write_profile(section, key, value, NULL, file);
}

int WritePrivateProfileSectionA(const char *section, const char *block, const char *file)
{
    return write_profile(section, NULL, NULL, block, file);
}
