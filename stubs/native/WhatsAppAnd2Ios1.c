/*
 * Stand-in for the native WhatsApp Android-to-iOS converter (libWhatsAppAnd2Ios1.so). The real
 * converter is not available here: this one checks that msgstore.db opens and lists the
 * backup's media in <tempPath>/Databases/ws_app.db; it fills no chats.
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <sqlite3.h>

int SetLogPath(const uint16_t *logdir)
{
    return standin_set_log(logdir);
}

int WhatsAppAndToIos(const uint16_t *androidBackup, const uint16_t *iosBackup, const uint16_t *tempPath)
{
    char *android = standin_utf8(androidBackup), *temp = standin_utf8(tempPath);
    char *databases = standin_join(android, "Databases");
    char *msgstore = standin_join(databases, "msgstore.db");
    char *outDir = standin_join(temp, "Databases");
    char *outDb = standin_join(outDir, "ws_app.db");
    sqlite3 *db = NULL;
    int rc = sqlite3_open_v2(msgstore, &db, SQLITE_OPEN_READONLY, NULL) != SQLITE_OK
        || sqlite3_exec(db, "SELECT count(*) FROM sqlite_master", NULL, NULL, NULL) != SQLITE_OK;
    sqlite3_close(db);
    if (rc) {
        standin_log("WhatsAppAndToIos: msgstore.db cannot be opened");
    } else {
        rc = standin_mkdirs(outDir) || standin_write_media_db(android, outDb) ? 2 : 0;
        standin_log(rc ? "WhatsAppAndToIos: ws_app.db not written" : "WhatsAppAndToIos: ws_app.db written");
    }
    free(android); free(temp); free(databases); free(msgstore); free(outDir); free(outDb);
    return rc;
}

int ComBineIosData(const uint16_t *sourceDb, const uint16_t *dbpath)
{
    char *converted = standin_utf8(sourceDb), *snapshot = standin_utf8(dbpath);
    int rc = standin_exists(converted) && standin_exists(snapshot) ? 0 : 1;
    standin_log(rc ? "ComBineIosData: a database is missing" : "ComBineIosData: merged");
    free(converted); free(snapshot);
    return rc;
}
