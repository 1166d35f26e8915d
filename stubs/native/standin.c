/*
 * Stand-in for the native Android-to-iOS converters (shared helpers): BSTR arguments, the log
 * file, and the ws_app.db media list that the library reads after a conversion.
 */
#include "standin.h"

#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sqlite3.h>

static char *log_path;

char *standin_utf8(const uint16_t *bstr)
{
    size_t n = 0;
    while (bstr && bstr[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = bstr[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && bstr[i + 1] >= 0xDC00 && bstr[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (bstr[++i] - 0xDC00);
        if (c < 0x80) { *p++ = (char)c; }
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int standin_set_log(const uint16_t *path)
{
    char *file = standin_utf8(path);
    char *dir = strdup(file);
    char *slash = strrchr(dir, '/');
    if (slash) *slash = 0;
    struct stat st;
    int ok = slash && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
    free(dir);
    if (!ok) { free(file); return 1; }
    free(log_path);
    log_path = file;
    return 0;
}

void standin_log(const char *line)
{
    FILE *f = log_path ? fopen(log_path, "a") : NULL;
    if (f) { fprintf(f, "%s\n", line); fclose(f); }
}

int standin_exists(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

char *standin_join(const char *dir, const char *name)
{
    char *out = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(out, "%s/%s", dir, name);
    return out;
}

int standin_mkdirs(const char *dir)
{
    char *path = strdup(dir);
    for (char *p = path + 1; ; p++) {
        if (*p == '/' || *p == 0) {
            char c = *p;
            *p = 0;
            if (mkdir(path, 0755) != 0 && errno != EEXIST) { free(path); return 1; }
            if (!c) break;
            *p = c;
        }
    }
    free(path);
    return 0;
}

int standin_copy(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buf[65536];
    size_t n;
    int rc = in && out ? 0 : 1;
    while (!rc && (n = fread(buf, 1, sizeof buf, in)) > 0)
        if (fwrite(buf, 1, n, out) != n) rc = 1;
    if (in) fclose(in);
    if (out) fclose(out);
    return rc;
}

/* Adds a row for each file under root/rel. */
static int add_files(sqlite3_stmt *insert, const char *root, const char *rel)
{
    char *path = standin_join(root, rel);
    DIR *dir = opendir(path);
    free(path);
    if (!dir) return 0;
    struct dirent *e;
    int rc = 0;
    while (!rc && (e = readdir(dir)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *child = standin_join(rel, e->d_name);
        char *full = standin_join(root, child);
        struct stat st;
        if (stat(full, &st) == 0 && S_ISDIR(st.st_mode)) {
            rc = add_files(insert, root, child);
        } else if (stat(full, &st) == 0) {
            char *ipath = standin_join("", child);
            sqlite3_bind_text(insert, 1, child, -1, SQLITE_TRANSIENT);
            sqlite3_bind_text(insert, 2, ipath, -1, SQLITE_TRANSIENT);
            rc = sqlite3_step(insert) == SQLITE_DONE ? 0 : 1;
            sqlite3_reset(insert);
            free(ipath);
        }
        free(full);
        free(child);
    }
    closedir(dir);
    return rc;
}

int standin_write_media_db(const char *root, const char *dbPath)
{
    sqlite3 *db;
    sqlite3_stmt *insert = NULL;
    remove(dbPath);
    int rc = sqlite3_open(dbPath, &db) != SQLITE_OK
        || sqlite3_exec(db, "CREATE TABLE media_info(_id INTEGER PRIMARY KEY, p_path, i_path, modify_flag); BEGIN;", NULL, NULL, NULL) != SQLITE_OK
        || sqlite3_prepare_v2(db, "INSERT INTO media_info(p_path, i_path, modify_flag) VALUES (?, ?, 0)", -1, &insert, NULL) != SQLITE_OK
        || add_files(insert, root, "Media");
    sqlite3_finalize(insert);
    rc = rc || sqlite3_exec(db, "COMMIT;", NULL, NULL, NULL) != SQLITE_OK;
    sqlite3_close(db);
    return rc;
}
