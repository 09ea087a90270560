/* Stand-in for WLEReport.dll (see wlereport.h): users, profiles, sessions, settings and translation. */
#include "wlereport.h"
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Session *g_sessions;

typedef struct { char section[64], key[128], *value; } LangEntry;
static LangEntry *g_lang;
static int g_langCount, g_langLoaded;

typedef struct { char name[128], password[128]; } User;
static User *g_users;
static int g_userCount, g_usersLoaded;

/*---------------------------------------------------------------------------*/
void buf_add(Buf *b, const char *s)
{
    size_t n = strlen(s);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->data = realloc(b->data, b->cap);
    }
    memcpy(b->data + b->len, s, n + 1);
    b->len += n;
}

void buf_addf(Buf *b, const char *fmt, ...)
{
    char tmp[4096];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    buf_add(b, tmp);
}

static char *take(Buf *b)
{
    if (!b->data)
        buf_add(b, "");
    return b->data;
}

static char *dupstr(const char *s)
{
    char *d = malloc(strlen(s) + 1);
    strcpy(d, s);
    return d;
}

/*---------------------------------------------------------------------------*/
static FILE *open_data(const char *name)
{
    char path[1024];
    const char *dir = getenv("WLE_DATA");
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    return fopen(path, "r");
}

/* Reads the next line of f into line, without its line end; returns 0 at the end */
static int read_line(FILE *f, char *line, size_t size)
{
    if (!fgets(line, (int)size, f))
        return 0;
    line[strcspn(line, "\r\n")] = 0;
    return 1;
}

/* Splits line at tabs in place; returns the number of fields */
static int split_tabs(char *line, char **fields, int max)
{
    int n = 0;
    while (n < max) {
        fields[n++] = line;
        line = strchr(line, '\t');
        if (!line)
            break;
        *line++ = 0;
    }
    return n;
}

/* A value of settings.ini; the environment variable WLE_<name> overrides it */
void setting(const char *name, char *value, size_t size)
{
    char line[512];
    size_t n = strlen(name);
    FILE *f;
    snprintf(line, sizeof line, "WLE_%s", name);
    if (getenv(line)) {
        snprintf(value, size, "%s", getenv(line));
        return;
    }
    f = open_data("settings.ini");
    value[0] = 0;
    if (!f)
        return;
    while (read_line(f, line, sizeof line))
        if (!strncmp(line, name, n) && line[n] == '=')
            snprintf(value, size, "%s", line + n + 1);
    fclose(f);
}

/*---------------------------------------------------------------------------*/
static void load_users(void)
{
    char line[512], *fields[2];
    FILE *f = open_data("users.txt");
    g_userCount = 0;
    g_usersLoaded = 1;
    if (!f)
        return;
    while (read_line(f, line, sizeof line)) {
        if (split_tabs(line, fields, 2) < 2)
            continue;
        g_users = realloc(g_users, sizeof(User) * (g_userCount + 1));
        snprintf(g_users[g_userCount].name, sizeof g_users->name, "%s", fields[0]);
        snprintf(g_users[g_userCount].password, sizeof g_users->password, "%s", fields[1]);
        g_userCount++;
    }
    fclose(f);
}

static User *find_user(const char *name, int refresh)
{
    int i;
    if (refresh || !g_usersLoaded)
        load_users();
    for (i = 0; name && i < g_userCount; i++)
        if (!strcasecmp(g_users[i].name, name))
            return &g_users[i];
    return 0;
}

int ValidateUser(const char *name, const char *password, int mode, int refresh, int *valid)
{
    User *u;
    pthread_mutex_lock(&g_lock);
    u = find_user(name, refresh);
    *valid = u && password && !strcmp(u->password, password);
    pthread_mutex_unlock(&g_lock);
    return errOK;
}

int UserExists(const char *name, const char *unused, int mode, int refresh, int *exists)
{
    pthread_mutex_lock(&g_lock);
    *exists = find_user(name, refresh) != 0;
    pthread_mutex_unlock(&g_lock);
    return errOK;
}

/*---------------------------------------------------------------------------*/
static int user_allowed(const Profile *p, const char *user)
{
    char users[256], *name, *save;
    snprintf(users, sizeof users, "%s", p->users);
    for (name = strtok_r(users, ",", &save); name; name = strtok_r(0, ",", &save))
        if (!strcmp(name, "*") || (user && !strcasecmp(name, user)))
            return 1;
    return 0;
}

/* Finds profile id in profiles.txt; returns 0 when there is none */
static int find_profile(const char *id, Profile *p)
{
    char line[1024], *fields[7];
    int found = 0;
    FILE *f = open_data("profiles.txt");
    if (!f)
        return 0;
    while (!found && read_line(f, line, sizeof line)) {
        if (split_tabs(line, fields, 7) < 7 || (id && strcmp(fields[0], id)))
            continue;
        memset(p, 0, sizeof *p);
        snprintf(p->id, sizeof p->id, "%s", fields[0]);
        snprintf(p->name, sizeof p->name, "%s", fields[1]);
        snprintf(p->users, sizeof p->users, "%s", fields[2]);
        p->rangeType = atoi(fields[3]);
        p->reportStyle = atoi(fields[4]);
        p->chartMode = atoi(fields[5]);
        p->rawData = atoi(fields[6]);
        found = 1;
    }
    fclose(f);
    return found;
}

int GetProfileList(const char *user, const char *unused, int mode, char **result)
{
    char line[1024], *fields[3];
    Buf b = {0};
    Profile p;
    FILE *f = open_data("profiles.txt");
    while (f && read_line(f, line, sizeof line)) {
        if (split_tabs(line, fields, 3) < 3)
            continue;
        snprintf(p.users, sizeof p.users, "%s", fields[2]);
        if (user_allowed(&p, user))
            buf_addf(&b, "%s\t%s\n", fields[0], fields[1]);
    }
    if (f)
        fclose(f);
    *result = take(&b);
    return errOK;
}

int GetProfileDisplayName(const char *id, const char *unused, int unused2, char **result)
{
    Profile p;
    *result = 0;
    if (!id || !find_profile(id, &p))
        return errFileNotFound;
    *result = dupstr(p.name);
    return errOK;
}

int GetDateFormat(const char *unused, const char *unused2, int unused3, char **result)
{
    char format[64], day[16];
    Buf b = {0};
    setting("DateFormat", format, sizeof format);
    setting("FirstDayOfWeek", day, sizeof day);
    buf_addf(&b, "%s\n%d", format, atoi(day));
    *result = take(&b);
    return errOK;
}

/*---------------------------------------------------------------------------*/
static void load_language(void)
{
    char language[64], name[128], line[1024], section[64] = "", *eq;
    FILE *f;
    int i;
    for (i = 0; i < g_langCount; i++)
        free(g_lang[i].value);
    g_langCount = 0;
    g_langLoaded = 0;
    setting("Language", language, sizeof language);
    if (!language[0])
        return;
    snprintf(name, sizeof name, "lang/%s.lng", language);
    if (!(f = open_data(name)))
        return;
    g_langLoaded = 1;
    while (read_line(f, line, sizeof line)) {
        if (line[0] == '[') {
            line[strcspn(line, "]")] = 0;
            snprintf(section, sizeof section, "%s", line + 1);
        } else if ((eq = strchr(line, '=')) != 0) {
            *eq = 0;
            g_lang = realloc(g_lang, sizeof(LangEntry) * (g_langCount + 1));
            snprintf(g_lang[g_langCount].section, sizeof g_lang->section, "%s", section);
            snprintf(g_lang[g_langCount].key, sizeof g_lang->key, "%s", line);
            g_lang[g_langCount].value = dupstr(eq + 1);
            g_langCount++;
        }
    }
    fclose(f);
}

/* The translation of key in section, or fallback where the language file has none */
static char *lookup(const char *section, const char *key, const char *fallback)
{
    int i;
    char *result = 0;
    pthread_mutex_lock(&g_lock);
    for (i = 0; key && i < g_langCount && !result; i++)
        if (!strcmp(g_lang[i].section, section) && !strcmp(g_lang[i].key, key))
            result = dupstr(g_lang[i].value);
    pthread_mutex_unlock(&g_lock);
    return result ? result : dupstr(fallback ? fallback : "");
}

char *translate(const char *section, const char *key)
{
    return lookup(section, key, key);
}

int TranslateString(const char *st, const char *unused, int unused2, char **result)
{
    *result = lookup("Strings", st, st);
    return errOK;
}

int TranslateName(const char *name, const char *defaultValue, int unused, char **result)
{
    *result = lookup("Names", name, defaultValue);
    return errOK;
}

int TranslateStringRaw(const char *section, const char *name, int emptyIfMissing, char **result)
{
    *result = lookup(section, name, emptyIfMissing ? "" : name);
    return errOK;
}

int IsTranslated(int *translated)
{
    *translated = g_langLoaded;
    return errOK;
}

int UpdateTranslation(int *unused)
{
    pthread_mutex_lock(&g_lock);
    load_language();
    pthread_mutex_unlock(&g_lock);
    return errOK;
}

/*---------------------------------------------------------------------------*/
int OpenSession(const char *sessionID, const char *profileID, const char *user, int mode, Session **result)
{
    Session *s;
    Profile p;
    *result = 0;
    if (!profileID || !find_profile(profileID, &p))
        return errFileNotFound;
    if (!user_allowed(&p, user))
        return errAccessViolation;
    s = calloc(1, sizeof *s);
    snprintf(s->sessionID, sizeof s->sessionID, "%s", sessionID ? sessionID : "");
    snprintf(s->user, sizeof s->user, "%s", user ? user : "");
    s->profile = p;
    pthread_mutex_lock(&g_lock);
    s->next = g_sessions;
    g_sessions = s;
    pthread_mutex_unlock(&g_lock);
    *result = s;
    return errOK;
}

int CloseDatabase(Session *s)
{
    int i;
    for (i = 0; i < s->hitCount; i++) {
        free(s->hits[i].visitor);
        free(s->hits[i].country);
        free(s->hits[i].page);
        free(s->hits[i].referrer);
    }
    free(s->hits);
    s->hits = 0;
    s->hitCount = 0;
    return errOK;
}

int CloseSession(Session *s)
{
    Session **p;
    pthread_mutex_lock(&g_lock);
    for (p = &g_sessions; *p; p = &(*p)->next)
        if (*p == s) {
            *p = s->next;
            break;
        }
    pthread_mutex_unlock(&g_lock);
    CloseDatabase(s);
    free(s);
    return errOK;
}

/* OLE day number (days since 1899-12-30) of a civil date */
static int ole_day(int y, int m, int d)
{
    int era, yoe, doy, doe;
    y -= m <= 2;
    era = (y >= 0 ? y : y - 399) / 400;
    yoe = y - era * 400;
    doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
    return era * 146097 + doe - 719468 + 25569;
}

int OpenDatabase(Session *s)
{
    char name[256], line[4096], *fields[5];
    int y, mo, d, h, mi, sec, err = errOK;
    FILE *f;
    snprintf(name, sizeof name, "profiles/%s/lock", s->profile.id);
    if ((f = open_data(name)) != 0) {
        fclose(f);
        return errDBLocked;
    }
    snprintf(name, sizeof name, "profiles/%s/hits.log", s->profile.id);
    if (!(f = open_data(name)))
        return errDBCorrupted;
    CloseDatabase(s);
    while (err == errOK && read_line(f, line, sizeof line)) {
        Hit *hit;
        if (split_tabs(line, fields, 5) != 5 ||
            sscanf(fields[0], "%d-%d-%d %d:%d:%d", &y, &mo, &d, &h, &mi, &sec) != 6 || mo < 1 || mo > 12) {
            err = errDBCorrupted;
            break;
        }
        if (!(s->hitCount & 1023))
            s->hits = realloc(s->hits, sizeof(Hit) * (s->hitCount + 1024));
        hit = &s->hits[s->hitCount++];
        hit->day = ole_day(y, mo, d);
        hit->seconds = h * 3600 + mi * 60 + sec;
        hit->visitor = dupstr(fields[1]);
        hit->country = dupstr(fields[2]);
        hit->page = dupstr(fields[3]);
        hit->referrer = dupstr(fields[4]);
    }
    fclose(f);
    if (err == errOK && s->hitCount == 0)
        err = errDBCorrupted;
    if (err != errOK)
        CloseDatabase(s);
    return err;
}

int GetDateRange(Session *s, double *start, double *end, int *rangeType)
{
    int i, first = 0, last = 0;
    for (i = 0; i < s->hitCount; i++) {
        if (!first || s->hits[i].day < first)
            first = s->hits[i].day;
        if (s->hits[i].day > last)
            last = s->hits[i].day;
    }
    *start = first;
    *end = last;
    *rangeType = s->profile.rangeType;
    return s->hitCount ? errOK : errAnotherError;
}

/*---------------------------------------------------------------------------*/
int GetTableList(Session *s, int type, char **result)
{
    Buf b = {0};
    int err = report_table_list(s, &b);
    *result = take(&b);
    return err;
}

int GetAvailableFilters(Session *s, int unused, char **result)
{
    Buf b = {0};
    int err = report_filters(s, &b);
    *result = take(&b);
    return err;
}

static int run_report(Session *s, const char *uid, const char *item, double start, double end, const char *state, Buf *out)
{
    int err;
    err = report_create(s, uid ? uid : "", item ? item : "", (int)start, (int)end, state ? state : "", out);
    return s->cancelled ? errAnotherError : err;
}

int CreateReport(Session *s, const char *unused, const char *uid, const char *item, double start, double end,
                 const char *state, char **result)
{
    Buf b = {0};
    int err = run_report(s, uid, item, start, end, state, &b);
    *result = take(&b);
    return err;
}

int ExportReport(Session *s, const char *fileName, const char *uid, const char *item, double start, double end,
                 const char *state, char **result)
{
    Buf b = {0}, text = {0};
    size_t n = fileName ? strlen(fileName) : 0;
    int err = run_report(s, uid, item, start, end, state, &b);
    *result = 0;
    if (err == errOK) {
        FILE *f = fopen(fileName, "wb");
        report_export(take(&b), n > 4 && !strcasecmp(fileName + n - 4, ".pdf"), &text);
        if (!f)
            err = errAnotherError;
        else {
            fwrite(take(&text), 1, text.len, f);
            fclose(f);
        }
    }
    free(b.data);
    free(text.data);
    return err;
}

int CancelReports(const char *sessionID, const char *unused, int unused2, char **result)
{
    Session *s;
    pthread_mutex_lock(&g_lock);
    for (s = g_sessions; s; s = s->next)
        if (sessionID && sessionID[0] && !strcmp(s->sessionID, sessionID))
            s->cancelled = 1;
    pthread_mutex_unlock(&g_lock);
    *result = 0;
    return errOK;
}

void FreeBuffer(char *buffer)
{
    free(buffer);
}
