/*
 * Stand-in for the native Line Android-to-iOS converter (libLineAndIos.so). The real converter
 * is not available here: this one copies the Android account databases into tempDir and lists
 * the backup's media in <tempDir>/ws_app.db; it fills no chats.
 */
#include "standin.h"

#include <stdlib.h>

int SetLogPath(const uint16_t *logdir)
{
    return standin_set_log(logdir);
}

int LineAnd2Ios(const uint16_t *androidDir, const uint16_t *tempDir, const uint16_t *accountId)
{
    static const char *names[] = { "naver_line.db", "e2ee" };
    char *android = standin_utf8(androidDir), *temp = standin_utf8(tempDir);
    char *databases = standin_join(android, "Databases");
    int copied = 0, rc = standin_mkdirs(temp);
    for (int i = 0; i < 2 && !rc; i++) {
        char *from = standin_join(databases, names[i]), *to = standin_join(temp, names[i]);
        if (standin_exists(from)) {
            rc = standin_copy(from, to);
            copied++;
        }
        free(from); free(to);
    }
    if (!rc && !copied) {
        standin_log("LineAnd2Ios: neither naver_line.db nor e2ee is there");
        rc = 1;
    }
    if (!rc) {
        char *outDb = standin_join(temp, "ws_app.db");
        rc = standin_write_media_db(android, outDb) ? 2 : 0;
        standin_log(rc ? "LineAnd2Ios: ws_app.db not written" : "LineAnd2Ios: ws_app.db written");
        free(outDb);
    }
    free(android); free(temp); free(databases);
    return rc;
}
