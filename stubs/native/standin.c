/* Stand-in helper (not Windows code): reads the plain data files of the stand-ins (see standin.h). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

void standin_path(const char *file, char *out, size_t size)
{
    const char *dir = getenv("STUBS_DIR");
    snprintf(out, size, "%s/%s", (dir != NULL && dir[0] != '\0') ? dir : ".", file);
}

static char *trim(char *text)
{
    char *end;
    while (*text == ' ' || *text == '\t') {
        text++;
    }
    end = text + strlen(text);
    while (end > text && (end[-1] == '\n' || end[-1] == '\r' || end[-1] == ' ' || end[-1] == '\t')) {
        *--end = '\0';
    }
    return text;
}

int standin_get(const char *file, const char *section, const char *name, char *out, size_t size)
{
    char path[4096], buffer[1024], header[256];
    int inSection = 0, found = 0;
    FILE *fp;

    standin_path(file, path, sizeof(path));
    fp = fopen(path, "r");
    if (fp == NULL) {
        return 0;
    }
    snprintf(header, sizeof(header), "[%s]", section);
    while (!found && fgets(buffer, sizeof(buffer), fp) != NULL) {
        char *line = trim(buffer), *equal;
        if (line[0] == '[') {
            if (inSection) {
                break;
            }
            inSection = strcmp(line, header) == 0;
        } else if (inSection && (equal = strchr(line, '=')) != NULL) {
            *equal = '\0';
            if (strcmp(trim(line), name) == 0) {
                snprintf(out, size, "%s", trim(equal + 1));
                found = 1;
            }
        }
    }
    fclose(fp);
    return found;
}
