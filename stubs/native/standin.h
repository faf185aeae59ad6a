/* Stand-in helper (not Windows code): the plain data files of the stand-ins, in the folder named by
   STUBS_DIR (the current directory when unset), "[Section]" headers followed by "Name=Value" lines. */
#ifndef STANDIN_H
#define STANDIN_H
#include <stddef.h>

/* Full path of a data file. */
void standin_path(const char *file, char *out, size_t size);

/* Reads Name's value in the first [section] of file; returns 1 when found. */
int standin_get(const char *file, const char *section, const char *name, char *out, size_t size);

#endif
