/* Stand-in for WLEReport.dll, the report engine of the WebLog Expert desktop program. It answers the site's
   questions from a small data folder named by the environment variable WLE_DATA: settings.ini, users.txt,
   profiles.txt, lang/<language>.lng and profiles/<id>/hits.log (one hit a line:
   "yyyy-mm-dd hh:mm:ss<TAB>visitor<TAB>country<TAB>page<TAB>referrer"). A file profiles/<id>/lock marks a
   profile whose database is being updated. */
#ifndef WLEREPORT_H
#define WLEREPORT_H

#include <stddef.h>

enum { errOK, errDBLocked, errDBCorrupted, errOutOfMemory, errFileNotFound, errAccessViolation, errTimeout, errAnotherError };

typedef struct {
    char *data;
    size_t len, cap;
} Buf;

void buf_add(Buf *b, const char *s);
void buf_addf(Buf *b, const char *fmt, ...);

typedef struct {
    int day;                  /* OLE day number of the hit's date */
    int seconds;              /* time of day */
    char *visitor, *country, *page, *referrer;
} Hit;

typedef struct {
    char id[64], name[128], users[256];
    int rangeType, reportStyle, chartMode, rawData;
} Profile;

typedef struct Session {
    char sessionID[128], user[128];
    Profile profile;
    Hit *hits;
    int hitCount;
    volatile int cancelled;
    struct Session *next;
} Session;

/* wlereport.c: a value of settings.ini */
void setting(const char *name, char *value, size_t size);

/* report.c */
int report_table_list(Session *s, Buf *out);
int report_filters(Session *s, Buf *out);
int report_create(Session *s, const char *uid, const char *item, int startDay, int endDay, const char *state, Buf *out);
void report_export(char *commands, int pdf, Buf *out);

/* wlereport.c: the translation of key in a section of the language file, or key itself; the caller frees it */
char *translate(const char *section, const char *key);

#endif
