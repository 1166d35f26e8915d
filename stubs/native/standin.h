/*
 * Stand-in for the native Android-to-iOS converters (shared helpers). The real converters are
 * not available here; these functions only compute from their input.
 */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdint.h>

/* A BSTR argument (UTF-16, NUL-terminated) as a malloc'ed UTF-8 string. */
char *standin_utf8(const uint16_t *bstr);
/* 0 when the log file's folder exists; later standin_log calls append there. */
int standin_set_log(const uint16_t *path);
void standin_log(const char *line);
int standin_exists(const char *path);
char *standin_join(const char *dir, const char *name);
int standin_mkdirs(const char *dir);
int standin_copy(const char *from, const char *to);
/* Writes dbPath with media_info, one row per file under root/Media. 0 on success. */
int standin_write_media_db(const char *root, const char *dbPath);

#endif
