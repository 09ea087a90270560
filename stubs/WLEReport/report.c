/* Stand-in for WLEReport.dll (see wlereport.h): report contents, computed from the profile's hits. */
#define _GNU_SOURCE
#include "wlereport.h"
#include <stdio.h>
#include <fnmatch.h>
#include <stdlib.h>
#include <string.h>

#define UID_DASHBOARD "0C6C44E3-5C2A-4F1B-9D59-2E4A35B5D001"
#define UID_HITS "600A495C-4FCF-4841-AB15-FC1A6FAFF6F8"
#define UID_VISITORS "41B0E628-F09F-46BF-A164-3376BB092571"
#define UID_TRACKING "388881C0-DDC1-4711-8B24-31896C3E03C2"
#define UID_GOAL "B5BC5257-4128-453F-90DD-E9ABED8F14BA"
#define UID_VISITOR_DETAILS "19A97460-108C-4E3B-B0D7-40DA08484285"

enum { dDay, dVisitor, dPage, dFile, dGoal, dSite, dReferrer, dPhrase, dCountry, dWeek, dMonth };
enum { ctLine, ctMultiLine, ctBar, ctPie, ctHorizBar, ctMap };
enum { axUsual, axAuto, axDate, axWeek, axMonth, axYear };
enum { critPage = 1, critVisitor, critCountry, critReferrer, critSite, critPhrase };

typedef struct {
    const char *uid, *category, *section, *title, *keyName;
    int dim, crit;
} Section;

static const Section g_sections[] = {
    { UID_DASHBOARD, "Summary", "Dashboard", "Dashboard", "", -1, 0 },
    { UID_HITS, "Activity", "Hits", "Daily Hits", "Date", dDay, 0 },
    { UID_VISITORS, "Activity", "Visitors", "Top Visitors", "Visitor", dVisitor, critVisitor },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E01", "Access", "Pages", "Top Pages", "Page", dPage, critPage },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E02", "Access", "Tracked Files", "Tracked Files", "File", dFile, critPage },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E03", "Access", "Goals", "Goals", "Goal", dGoal, critPage },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E04", "Referrers", "Referrers", "Top Referring Sites", "Referring Site", dSite, critSite },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E05", "Referrers", "Referrers", "Top Search Phrases", "Search Phrase", dPhrase, critPhrase },
    { "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E06", "Geography", "Countries", "Top Countries", "Country", dCountry, critCountry },
};
#define SECTION_COUNT (int)(sizeof g_sections / sizeof g_sections[0])

static const char *g_countries[][2] = {
    { "US", "United States" }, { "DE", "Germany" }, { "GB", "United Kingdom" }, { "FR", "France" }, { "JP", "Japan" },
    { "CA", "Canada" }, { "BR", "Brazil" }, { "IN", "India" },
};

typedef struct {
    int dim, match;
    char value[256];
} Filter;

typedef struct {
    Session *s;
    int startDay, endDay;
    const char *state;
    Buf *out;
    char dateFormat[64];
    int firstDayOfWeek;
    Filter filters[32];
    int filterCount, matchAll;
} Report;

typedef struct {
    char *key;          /* the group's key: a day as "%08d", else the dimension's text */
    int hits, count2;   /* hits; distinct visitors (pages, in the visitors section) */
    char **seen;        /* the distinct second keys */
    int seenCount;
} Group;

/*---------------------------------------------------------------------------*/
static void cmd(Report *r, const char *name, const char *value)
{
    buf_addf(r->out, "%s\x1f", name);
    buf_add(r->out, value);
    buf_add(r->out, "\x1e");
}

static void add_translated(Buf *b, const char *text);

/* A command whose value is the translation of text */
static void cmdt(Report *r, const char *name, const char *text)
{
    Buf value = {0};
    add_translated(&value, text);
    cmd(r, name, value.data);
    free(value.data);
}

static void cmdi(Report *r, const char *name, long value)
{
    char tmp[32];
    snprintf(tmp, sizeof tmp, "%ld", value);
    cmd(r, name, tmp);
}

/* The value of name in the [section] part of an INI-like state string; 0 where it has none */
static const char *state_value(const char *state, const char *section, const char *name)
{
    char head[128];
    const char *p, *end;
    size_t n = strlen(name);
    snprintf(head, sizeof head, "[%s]\n", section);
    if (!(p = strstr(state, head)))
        return 0;
    p += strlen(head);
    end = strstr(p, "\n[");
    for (; p && *p && (!end || p < end); p = strchr(p, '\n') ? strchr(p, '\n') + 1 : 0)
        if (!strncmp(p, name, n) && p[n] == '=')
            return p + n + 1;
    return 0;
}

static long state_int(const char *state, const char *section, const char *name)
{
    const char *value = state_value(state, section, name);
    return value ? atol(value) : 0;
}

static void civil(int day, int *y, int *m, int *d)
{
    int z = day - 25569 + 719468, era = (z >= 0 ? z : z - 146096) / 146097;
    int doe = z - era * 146097, yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
    int doy = doe - (365 * yoe + yoe / 4 - yoe / 100), mp = (5 * doy + 2) / 153;
    *d = doy - (153 * mp + 2) / 5 + 1;
    *m = mp < 10 ? mp + 3 : mp - 9;
    *y = yoe + era * 400 + (*m <= 2);
}

/* A day in the engine's date format (yyyy, MM, M, dd, d) */
static void format_day(Report *r, int day, char *out, size_t size)
{
    const char *f;
    int y, m, d;
    size_t n = 0;
    civil(day, &y, &m, &d);
    for (f = r->dateFormat; *f && n + 5 < size; ) {
        if (!strncmp(f, "yyyy", 4)) { n += snprintf(out + n, size - n, "%04d", y); f += 4; }
        else if (!strncmp(f, "MM", 2)) { n += snprintf(out + n, size - n, "%02d", m); f += 2; }
        else if (!strncmp(f, "dd", 2)) { n += snprintf(out + n, size - n, "%02d", d); f += 2; }
        else if (*f == 'M') { n += snprintf(out + n, size - n, "%d", m); f++; }
        else if (*f == 'd') { n += snprintf(out + n, size - n, "%d", d); f++; }
        else if (*f == '\\' && f[1]) { out[n++] = f[1]; f += 2; }
        else out[n++] = *f++;
    }
    out[n] = 0;
}

/*---------------------------------------------------------------------------*/
/* The key of hit h in dimension dim, into key; returns 0 where the hit has none */
static int hit_key(Report *r, const Hit *h, int dim, char *key, size_t size)
{
    const char *p, *q;
    size_t n;
    int y, m, d;
    switch (dim) {
    case dDay: snprintf(key, size, "%08d", h->day); return 1;
    case dWeek: snprintf(key, size, "%08d", h->day - (h->day + 6 - r->firstDayOfWeek) % 7); return 1;
    case dMonth:
        civil(h->day, &y, &m, &d);
        snprintf(key, size, "%08d", h->day - d + 1);
        return 1;
    case dVisitor: snprintf(key, size, "%s", h->visitor); return 1;
    case dPage: snprintf(key, size, "%s", h->page); return 1;
    case dFile: snprintf(key, size, "%s", h->page); return !strncmp(h->page, "/download/", 10);
    case dGoal: snprintf(key, size, "%s", h->page); return !strncmp(h->page, "/order/", 7);
    case dCountry: snprintf(key, size, "%s", h->country); return 1;
    case dReferrer: snprintf(key, size, "%s", h->referrer); return strcmp(h->referrer, "-") != 0;
    case dSite:
        if (!(p = strstr(h->referrer, "://")))
            return 0;
        p += 3;
        snprintf(key, size, "%.*s", (int)strcspn(p, "/?#"), p);
        return 1;
    case dPhrase:
        if (!(p = strstr(h->referrer, "?q=")) && !(p = strstr(h->referrer, "&q=")))
            return 0;
        p += 3;
        for (n = 0, q = p; *q && *q != '&' && n + 1 < size; q++)
            key[n++] = *q == '+' ? ' ' : *q;
        key[n] = 0;
        return n > 0;
    }
    return 0;
}

/* Whether hit h is in the report's date range and passes its filters, all of them or any */
static int hit_in_range(Report *r, const Hit *h)
{
    char key[1024];
    int i, matches = 0;
    if (h->day < r->startDay || h->day > r->endDay)
        return 0;
    for (i = 0; i < r->filterCount; i++) {
        if (!hit_key(r, h, r->filters[i].dim, key, sizeof key))
            key[0] = 0;
        matches += (fnmatch(r->filters[i].value, key, FNM_CASEFOLD) == 0) == r->filters[i].match;
    }
    return r->filterCount == 0 || (r->matchAll ? matches == r->filterCount : matches > 0);
}

/* The [Filters] part of the state: MatchAll=1|0 and Filter<n>=<criterion>;<1 matches, 0 doesn't>;<value> */
static void parse_filters(Report *r)
{
    static const int dims[] = { 0, dPage, dVisitor, dCountry, dReferrer, dSite, dPhrase };
    const char *p = strstr(r->state, "[Filters]\n");
    int criterion, match, n;
    r->matchAll = 1;
    for (p = p ? p + 10 : 0; p && *p && *p != '['; p = strchr(p, '\n') ? strchr(p, '\n') + 1 : 0) {
        if (!strncmp(p, "MatchAll=", 9))
            r->matchAll = atoi(p + 9) != 0;
        else if (!strncmp(p, "Filter", 6) && r->filterCount < 32 && sscanf(p, "Filter%*d=%d;%d;%n", &criterion, &match, &n) == 2 &&
                 criterion >= critPage && criterion <= critPhrase) {
            Filter *f = &r->filters[r->filterCount++];
            f->dim = dims[criterion];
            f->match = match != 0;
            snprintf(f->value, sizeof f->value, "%.*s", (int)strcspn(p + n, "\n"), p + n);
        }
    }
}

/* Groups the hits in range whose key in filterDim is filterKey (every hit where filterKey is null) by dim */
static Group *group_hits(Report *r, int dim, int dim2, int filterDim, const char *filterKey, int *count)
{
    Group *groups = 0;
    char key[1024], key2[1024];
    int i, j, k, n = 0;
    for (i = 0; i < r->s->hitCount && !r->s->cancelled; i++) {
        const Hit *h = &r->s->hits[i];
        if (!hit_in_range(r, h) || !hit_key(r, h, dim, key, sizeof key))
            continue;
        if (filterKey && (!hit_key(r, h, filterDim, key2, sizeof key2) || strcmp(key2, filterKey)))
            continue;
        for (j = 0; j < n && strcmp(groups[j].key, key); j++)
            ;
        if (j == n) {
            groups = realloc(groups, sizeof(Group) * (n + 1));
            memset(&groups[n], 0, sizeof(Group));
            groups[n].key = strdup(key);
            n++;
        }
        groups[j].hits++;
        hit_key(r, h, dim2, key2, sizeof key2);
        for (k = 0; k < groups[j].seenCount && strcmp(groups[j].seen[k], key2); k++)
            ;
        if (k == groups[j].seenCount) {
            groups[j].seen = realloc(groups[j].seen, sizeof(char *) * (k + 1));
            groups[j].seen[k] = strdup(key2);
            groups[j].seenCount++;
            groups[j].count2++;
        }
    }
    *count = n;
    return groups;
}

static void free_groups(Group *groups, int count)
{
    int i, k;
    for (i = 0; i < count; i++) {
        for (k = 0; k < groups[i].seenCount; k++)
            free(groups[i].seen[k]);
        free(groups[i].seen);
        free(groups[i].key);
    }
    free(groups);
}

static int compare_groups(const void *a, const void *b, void *sortColumn)
{
    const Group *x = a, *y = b;
    int c, column = abs(*(int *)sortColumn);
    if (column == 2)
        c = x->hits - y->hits;
    else if (column == 3)
        c = x->count2 - y->count2;
    else
        c = strcmp(x->key, y->key);
    if (c == 0)
        c = strcmp(x->key, y->key);
    return *(int *)sortColumn < 0 ? -c : c;
}

/*---------------------------------------------------------------------------*/
/* Appends the translation of text */
static void add_translated(Buf *b, const char *text)
{
    char *translated = translate("Strings", text);
    buf_add(b, translated);
    free(translated);
}

/* The translated name of a country code, or the code itself */
static void country_name(const char *code, char *text, size_t size)
{
    Buf name = {0};
    int i;
    for (i = 0; i < (int)(sizeof g_countries / sizeof g_countries[0]); i++)
        if (!strcmp(g_countries[i][0], code))
            add_translated(&name, g_countries[i][1]);
    snprintf(text, size, "%s", name.data ? name.data : code);
    free(name.data);
}

/* The text of a group's key cell, with the link tag that ReportTableControl parses */
static void key_cell(Report *r, const Section *sec, const char *key, int dim, Buf *b)
{
    char text[1100];
    switch (dim) {
    case dDay:
        format_day(r, atoi(key), text, sizeof text);
        buf_add(b, text);
        return;
    case dCountry:
        country_name(key, text, sizeof text);
        buf_addf(b, "<link text=\"%s\" trackeditem=\"%s\" filter=\"%d;%s\">", text, key, critCountry, key);
        return;
    case dVisitor:
        buf_addf(b, "<link text=\"%s\" trackedvisitor=\"%s\" filter=\"%d;%s\">", key, key, critVisitor, key);
        return;
    case dFile:
        buf_addf(b, "<link text=\"%s\" trackedfile=\"%s\" filter=\"%d;%s\">", key, key, critPage, key);
        return;
    case dGoal:
        buf_addf(b, "<link text=\"%s\" goal=\"%s\" filter=\"%d;%s\">", key, key, critPage, key);
        return;
    case dReferrer:
        buf_addf(b, "<link url=\"%s\" text=\"%s\" filter=\"%d;%s\">", key, key, critReferrer, key);
        return;
    default:
        buf_addf(b, "<link text=\"%s\" trackeditem=\"%s\" filter=\"%d;%s\">", key, key, sec ? sec->crit : 0, key);
    }
}

/* One table of groups by dim: sorted, paged and sized by the state of tableUID; top > 0 shows that many rows unpaged */
static void group_table(Report *r, const Section *sec, const char *tableUID, const char *title, const char *keyName,
                        int dim, int filterDim, const char *filterKey, int top)
{
    Buf row = {0};
    Group *groups;
    int count, i, first, last, total = 0, perPage, pages, page, maxHits = 0, sort;
    int dim2 = dim == dVisitor ? dPage : dVisitor;
    groups = group_hits(r, dim, dim2, filterDim, filterKey, &count);
    sort = (int)state_int(r->state, tableUID, "TableSortColumn");
    if (sort == 0 || abs(sort) > 3)
        sort = dim == dDay ? 1 : -2;
    perPage = (int)state_int(r->state, tableUID, "TableItemsPerPage");
    if (perPage <= 0)
        perPage = 10;
    if (top > 0)
        perPage = top;
    pages = count ? (count + perPage - 1) / perPage : 1;
    page = (int)state_int(r->state, tableUID, "TablePage");
    if (page < 1 || top > 0)
        page = 1;
    if (page > pages)
        page = pages;
    qsort_r(groups, count, sizeof(Group), compare_groups, &sort);
    for (i = 0; i < count; i++) {
        total += groups[i].hits;
        if (groups[i].hits > maxHits)
            maxHits = groups[i].hits;
    }

    cmd(r, "TableBegin", "");
    cmd(r, "UID", tableUID);
    cmdt(r, "TableTitle", title);
    cmdi(r, "TableColumnCount", 4);
    cmd(r, "TableWidths", "60%\t15%\t\t15%");
    buf_addf(&row, "SortableColumns=%d\nSortColumn=%d", top > 0 ? 0 : 14, sort);
    cmd(r, "TableSortingInfo", row.data);
    row.len = 0;
    if (top <= 0) {
        buf_addf(&row, "PageCount=%d\nPageIndex=%d\nItemsPerPage=%d\nDefaultItemsPerPage=10\nItemCount=%d", pages, page, perPage, count);
        cmd(r, "TablePagingInfo", row.data);
        row.len = 0;
    }
    buf_addf(&row, "Column=2\nMaxChartValue=%d", maxHits);
    cmd(r, "TableInlineChartInfo", row.data);
    row.len = 0;
    add_translated(&row, keyName);
    buf_add(&row, "\t");
    add_translated(&row, "Hits");
    buf_add(&row, "\t\x01" "Chart\x01\t");
    add_translated(&row, dim == dVisitor ? "Pages" : "Visitors");
    cmd(r, "TableTitleRow", row.data);
    first = (page - 1) * perPage;
    last = first + perPage < count ? first + perPage : count;
    for (i = first; i < last; i++) {
        row.len = 0;
        key_cell(r, sec, groups[i].key, dim, &row);
        buf_addf(&row, "\t%d\t\x01" "Chart\x01%d\t%d", groups[i].hits, groups[i].hits, groups[i].count2);
        cmd(r, (i - first) % 2 ? "TableRow2" : "TableRow1", row.data);
    }
    row.len = 0;
    add_translated(&row, "Total");
    buf_addf(&row, "\t%d\t\x01" "Chart\x01\t", total);
    cmd(r, "TableSummaryRow", row.data);
    cmd(r, "TableEnd", "");
    free(row.data);
    free_groups(groups, count);
}

/* Referring sites, each a solid row followed by its referrer URLs */
static void sites_table(Report *r, const Section *sec, int top)
{
    Buf row = {0};
    Group *sites, *urls;
    int count, urlCount, i, j, perPage, pages, page, first, last, byHits = -2;
    char site[1024];
    sites = group_hits(r, dSite, dVisitor, 0, 0, &count);
    qsort_r(sites, count, sizeof(Group), compare_groups, &byHits);
    perPage = top > 0 ? top : (int)state_int(r->state, sec->uid, "TableItemsPerPage");
    if (perPage <= 0)
        perPage = 10;
    pages = count ? (count + perPage - 1) / perPage : 1;
    page = top > 0 ? 1 : (int)state_int(r->state, sec->uid, "TablePage");
    page = page < 1 ? 1 : page > pages ? pages : page;
    cmd(r, "TableBegin", "");
    cmd(r, "UID", sec->uid);
    cmdt(r, "TableTitle", sec->title);
    cmdi(r, "TableColumnCount", 3);
    cmd(r, "TableWidths", "70%\t15%\t15%");
    cmd(r, "TableSortingInfo", "SortableColumns=0\nSortColumn=0");
    if (top <= 0) {
        buf_addf(&row, "PageCount=%d\nPageIndex=%d\nItemsPerPage=%d\nDefaultItemsPerPage=10\nItemCount=%d", pages, page, perPage, count);
        cmd(r, "TablePagingInfo", row.data);
    }
    cmd(r, "TableTitleRow", "Referrer\tHits\tVisitors");
    first = (page - 1) * perPage;
    last = first + perPage < count ? first + perPage : count;
    for (i = first; i < last; i++) {
        row.len = 0;
        buf_addf(&row, "<link text=\"%s\" filter=\"%d;%s\">", sites[i].key, critSite, sites[i].key);
        cmd(r, "TableSolidRow", row.data);
        snprintf(site, sizeof site, "%s", sites[i].key);
        urls = group_hits(r, dReferrer, dVisitor, dSite, site, &urlCount);
        qsort_r(urls, urlCount, sizeof(Group), compare_groups, &byHits);
        for (j = 0; j < urlCount; j++) {
            row.len = 0;
            key_cell(r, sec, urls[j].key, dReferrer, &row);
            buf_addf(&row, "\t%d\t%d", urls[j].hits, urls[j].count2);
            cmd(r, j % 2 ? "TableRow2" : "TableRow1", row.data);
        }
        free_groups(urls, urlCount);
    }
    cmd(r, "TableEnd", "");
    free(row.data);
    free_groups(sites, count);
}

/* Every hit of one visitor */
static void visitor_hits_table(Report *r, const char *visitor)
{
    Buf row = {0};
    char date[64];
    int i, n = 0;
    cmd(r, "TableBegin", "");
    cmd(r, "UID", UID_VISITOR_DETAILS);
    cmdt(r, "TableTitle", "Visitor Hits");
    cmdi(r, "TableColumnCount", 3);
    cmd(r, "TableWidths", "25%\t35%\t40%");
    cmd(r, "TableSortingInfo", "SortableColumns=0\nSortColumn=0");
    cmd(r, "TableTitleRow", "Date and Time\tPage\tReferrer");
    for (i = 0; i < r->s->hitCount; i++) {
        const Hit *h = &r->s->hits[i];
        if (!hit_in_range(r, h) || strcmp(h->visitor, visitor))
            continue;
        format_day(r, h->day, date, sizeof date);
        row.len = 0;
        buf_addf(&row, "%s %02d:%02d:%02d\t%s\t%s", date, h->seconds / 3600, h->seconds / 60 % 60, h->seconds % 60, h->page, h->referrer);
        cmd(r, n++ % 2 ? "TableRow2" : "TableRow1", row.data);
    }
    cmd(r, "TableEnd", "");
    free(row.data);
}

/*---------------------------------------------------------------------------*/
static void chart_begin(Report *r, const char *uid, const char *title, int type, const char *info, int axisType,
                        const char *xName, const char *yName, int legend)
{
    cmd(r, "ChartBegin", "");
    cmd(r, "UID", uid);
    cmd(r, "ChartTitle", title);
    cmdi(r, "ChartType", type);
    cmd(r, "ChartInfo", info);
    cmdi(r, "Chart3D", 0);
    cmd(r, "ChartXAxisName", xName);
    cmd(r, "ChartYAxisName", yName);
    cmdi(r, "ChartXAxisType", axisType);
    cmdi(r, "ChartShowLegend", legend);
    cmdi(r, "ChartVertXLabels", 0);
    cmdi(r, "ChartTruncateType", 0);
    cmd(r, "ChartDateFormat", r->dateFormat);
    cmd(r, "ChartDecimalSep", ".");
    cmd(r, "ChartThousandSep", ",");
}

static void chart_series(Report *r, const char *name)
{
    cmd(r, "ChartSeriesBegin", "");
    cmd(r, "ChartSeriesName", name);
    cmdi(r, "ChartSeriesColor", 0);
}

static void chart_point(Report *r, long x, long y, const char *text)
{
    cmd(r, "ChartPointBegin", "");
    cmdi(r, "ChartPointX", x);
    cmdi(r, "ChartPointY", y);
    cmd(r, "ChartPointText", text);
    cmdi(r, "ChartPointColor", 0);
    cmd(r, "ChartPointEnd", "");
}

/* Hits and visitors of each day, week or month of the range (the state's ActivityChartMode) whose key in filterDim is filterKey */
static void activity_chart(Report *r, const char *uid, int filterDim, const char *filterKey)
{
    const char *mode = state_value(r->state, "*", "ActivityChartMode");
    int dim = mode && !strncmp(mode, "weekly", 6) ? dWeek : mode && !strncmp(mode, "monthly", 7) ? dMonth : dDay;
    int count, i, series, day, y, m, d;
    Group *groups = group_hits(r, dim, dVisitor, filterDim, filterKey, &count);
    Hit first = { 0 };
    char key[16];
    chart_begin(r, uid, dim == dWeek ? "Weekly Activity" : dim == dMonth ? "Monthly Activity" : "Daily Activity", ctLine,
                "SwitchableDailyActivity=1", dim == dWeek ? axWeek : dim == dMonth ? axMonth : axDate, "Date", "Hits", 1);
    for (series = 0; series < 2; series++) {
        chart_series(r, series ? "Visitors" : "Hits");
        first.day = r->startDay;
        hit_key(r, &first, dim, key, sizeof key);
        for (day = atoi(key); day <= r->endDay; ) {
            snprintf(key, sizeof key, "%08d", day);
            for (i = 0; i < count && strcmp(groups[i].key, key); i++)
                ;
            chart_point(r, day, i < count ? (series ? groups[i].count2 : groups[i].hits) : 0, "");
            civil(day, &y, &m, &d);
            day += dim == dWeek ? 7 : dim == dMonth ? (m == 2 ? (y % 4 == 0 && (y % 100 != 0 || y % 400 == 0) ? 29 : 28) :
                                                        (m == 4 || m == 6 || m == 9 || m == 11) ? 30 : 31) : 1;
        }
    }
    cmd(r, "ChartEnd", "");
    free_groups(groups, count);
}

/* The top ten groups of a section as a chart of the given type; a map takes the countries' two-letter codes */
static void top_chart(Report *r, const Section *sec, int type, const char *info)
{
    Group *groups;
    int count, i, byHits = -2;
    char text[1100];
    groups = group_hits(r, sec->dim, dVisitor, 0, 0, &count);
    qsort_r(groups, count, sizeof(Group), compare_groups, &byHits);
    if (type != ctMap && count > 10)
        count = 10;
    chart_begin(r, sec->uid, sec->title, type, info, axAuto, sec->keyName, "Hits", 0);
    chart_series(r, "Hits");
    for (i = 0; i < count; i++) {
        if (sec->dim == dCountry)
            country_name(groups[i].key, text, sizeof text);
        else
            snprintf(text, sizeof text, "%s", groups[i].key);
        if (type == ctMap)
            chart_point(r, groups[i].key[0] * 256 + groups[i].key[1], groups[i].hits, text);
        else if (type == ctHorizBar)
            chart_point(r, groups[i].hits, i + 1, text);
        else
            chart_point(r, i + 1, groups[i].hits, text);
    }
    cmd(r, "ChartEnd", "");
    free_groups(groups, count);
}

/* The chart of a section: the countries as a map followed by its fallback chart while maps are shown */
static void section_chart(Report *r, const Section *sec)
{
    const char *all = state_value(r->state, "*", "ChartShowMap"), *mine = state_value(r->state, sec->uid, "ChartShowMap");
    switch (sec->dim) {
    case dDay:
        activity_chart(r, sec->uid, 0, 0);
        break;
    case dCountry:
        if (all && atoi(all) && (!mine || atoi(mine))) {
            top_chart(r, sec, ctMap, "MapSupported=1\nChartSupported=1\nShowMap=1");
            top_chart(r, sec, ctPie, "MapFallback=1");
        } else
            top_chart(r, sec, ctPie, "MapSupported=1\nChartSupported=1\nShowMap=0");
        break;
    case dVisitor:
        top_chart(r, sec, ctPie, "ChartSupported=1");
        break;
    case dSite:
        top_chart(r, sec, ctHorizBar, "ChartSupported=1");
        break;
    case dPage: case dFile: case dGoal:
        top_chart(r, sec, ctBar, "ChartSupported=1");
        break;
    }
}

/*---------------------------------------------------------------------------*/
static const Section *find_section(const char *uid)
{
    int i;
    for (i = 0; i < SECTION_COUNT; i++)
        if (!strcmp(g_sections[i].uid, uid))
            return &g_sections[i];
    return 0;
}

static void section_report(Report *r, const Section *sec, int top)
{
    if (top <= 0 || sec->dim == dDay || sec->dim == dCountry)
        section_chart(r, sec);
    if (top > 0 && (sec->dim == dDay || sec->dim == dCountry))
        return;
    if (sec->dim == dSite)
        sites_table(r, sec, top);
    else
        group_table(r, sec, sec->uid, sec->title, sec->keyName, sec->dim, 0, 0, top);
}

static void header(Report *r, const char *title, int dashboard)
{
    cmdt(r, "SectionTitle", title);
    cmdi(r, "ChartMode", r->s->profile.chartMode);
    cmdi(r, "ReportStyle", r->s->profile.reportStyle);
    cmdi(r, "DashboardMode", dashboard);
    cmdi(r, "RawDataAvailable", r->s->profile.rawData);
}

/* The report about one item: its hits per day, and for a file or goal the visitors that reached it */
static void item_report(Report *r, const char *uid, const char *item)
{
    char title[1200], tableUID[128];
    const Section *sec = find_section(uid);
    int dim = !strcmp(uid, UID_TRACKING) ? dFile : !strcmp(uid, UID_GOAL) ? dGoal :
              !strcmp(uid, UID_VISITOR_DETAILS) ? dVisitor : sec ? sec->dim : dPage;
    snprintf(title, sizeof title, "%s: %s", dim == dFile ? "Tracked File" : dim == dGoal ? "Goal" : dim == dVisitor ? "Visitor" :
             sec ? sec->keyName : "Item", item);
    header(r, title, 0);
    cmd(r, "UID", uid);
    snprintf(tableUID, sizeof tableUID, "%s-Daily", uid);
    activity_chart(r, tableUID, dim, item);
    group_table(r, sec, tableUID, "Daily Hits", "Date", dDay, dim, item, 0);
    if (dim == dFile || dim == dGoal) {
        snprintf(tableUID, sizeof tableUID, "%s-Visitors", uid);
        group_table(r, sec, tableUID, "Visitors", "Visitor", dVisitor, dim, item, 0);
    } else if (dim == dVisitor)
        visitor_hits_table(r, item);
}

int report_create(Session *s, const char *uid, const char *item, int startDay, int endDay, const char *state, Buf *out)
{
    Report r = { s, startDay, endDay, state, out };
    char firstDay[16];
    setting("DateFormat", r.dateFormat, sizeof r.dateFormat);
    setting("FirstDayOfWeek", firstDay, sizeof firstDay);
    r.firstDayOfWeek = atoi(firstDay);
    parse_filters(&r);
    char uids[1024], *one, *save;
    const Section *sec;
    int i, found = 0;
    if (item[0] || !strcmp(uid, UID_TRACKING) || !strcmp(uid, UID_GOAL) || !strcmp(uid, UID_VISITOR_DETAILS)) {
        item_report(&r, uid, item);
        return errOK;
    }
    if (!strcmp(uid, UID_DASHBOARD)) {
        header(&r, "Dashboard", 1);
        for (i = 1; i < SECTION_COUNT; i++)
            if (g_sections[i].dim != dPhrase && g_sections[i].dim != dFile && g_sections[i].dim != dGoal) {
                cmdt(&r, "SectionTitle", g_sections[i].section);
                cmd(&r, "UID", g_sections[i].uid);
                section_report(&r, &g_sections[i], 5);
            }
        return errOK;
    }
    /* sections that share a name in one category come as one report, their UIDs joined with ';' */
    snprintf(uids, sizeof uids, "%s", uid);
    for (one = strtok_r(uids, ";", &save); one; one = strtok_r(0, ";", &save)) {
        if (!(sec = find_section(one)))
            continue;
        if (!found++)
            header(&r, sec->section, 0);
        cmd(&r, "UID", sec->uid);
        section_report(&r, sec, 0);
    }
    return found ? errOK : errFileNotFound;
}

int report_table_list(Session *s, Buf *out)
{
    int i;
    char *category, *section;
    for (i = 0; i < SECTION_COUNT; i++) {
        category = translate("Strings", g_sections[i].category);
        section = translate("Strings", g_sections[i].section);
        buf_addf(out, "%s\t%s\t%s\n", category, section, g_sections[i].uid);
        free(category);
        free(section);
    }
    return errOK;
}

/* The filter criteria as the JavaScript literal that FilterControl_init takes */
int report_filters(Session *s, Buf *out)
{
    static const char *names[] = { "", "Page", "Visitor", "Country", "Referrer", "Referring Site", "Search Phrase" };
    int i, j;
    char *name;
    buf_add(out, "[");
    for (i = critPage; i <= critPhrase; i++) {
        name = translate("Strings", names[i]);
        buf_addf(out, "%s{id:%d,name:'%s'", i > critPage ? "," : "", i, name);
        free(name);
        for (j = 0; i == critCountry && j < (int)(sizeof g_countries / sizeof g_countries[0]); j++) {
            name = translate("Strings", g_countries[j][1]);
            buf_addf(out, "%s{value:'%s',text:'%s'}", j ? "," : ",values:[", g_countries[j][0], name);
            free(name);
        }
        buf_add(out, i == critCountry ? "]}" : "}");
    }
    buf_add(out, "]");
    return errOK;
}

/*---------------------------------------------------------------------------*/
/* The text of a report cell: link tags give their text, <br> a space */
static void cell_text(const char *cell, Buf *out)
{
    const char *p, *end;
    for (p = cell; *p; ) {
        if (!strncmp(p, "<link ", 6) && (end = strchr(p, '>')) != 0) {
            const char *text = strstr(p, " text=\"");
            if (text && text < end)
                buf_addf(out, "%.*s", (int)strcspn(text + 7, "\""), text + 7);
            p = end + 1;
        } else if (!strncmp(p, "<br>", 4)) {
            buf_add(out, " ");
            p += 4;
        } else {
            buf_addf(out, "%c", *p);
            p++;
        }
    }
}

static void pdf_object(Buf *pdf, long *offsets, int n, const char *text)
{
    offsets[n] = (long)pdf->len;
    buf_addf(pdf, "%d 0 obj\n", n);
    buf_add(pdf, text);
    buf_add(pdf, "\nendobj\n");
}

/* A PDF of lines: Helvetica, sixty lines a page */
static void write_pdf(char **lines, int count, Buf *out)
{
    int pages = count ? (count + 59) / 60 : 1, page, i, objects = 3 + pages * 2;
    long *offsets = calloc(objects + 1, sizeof(long));
    Buf obj = {0};
    const char *c;
    buf_add(out, "%PDF-1.4\n");
    pdf_object(out, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
    buf_add(&obj, "<< /Type /Pages /Kids [");
    for (page = 0; page < pages; page++)
        buf_addf(&obj, "%d 0 R ", 4 + page * 2);
    buf_addf(&obj, "] /Count %d >>", pages);
    pdf_object(out, offsets, 2, obj.data);
    pdf_object(out, offsets, 3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
    for (page = 0; page < pages; page++) {
        Buf content = {0};
        buf_add(&content, "BT /F1 9 Tf 40 800 Td 12 TL\n");
        for (i = page * 60; i < count && i < page * 60 + 60; i++) {
            buf_add(&content, "(");
            for (c = lines[i]; *c; c++)
                buf_addf(&content, *c == '(' || *c == ')' || *c == '\\' ? "\\%c" : "%c", *c);
            buf_add(&content, ") '\n");
        }
        buf_add(&content, "ET");
        obj.len = 0;
        buf_addf(&obj, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents %d 0 R >>", 5 + page * 2);
        pdf_object(out, offsets, 4 + page * 2, obj.data);
        obj.len = 0;
        buf_addf(&obj, "<< /Length %d >>\nstream\n", (int)content.len + 1);
        buf_add(&obj, content.data);
        buf_add(&obj, "\nendstream");
        pdf_object(out, offsets, 5 + page * 2, obj.data);
        free(content.data);
    }
    i = (int)out->len;
    buf_addf(out, "xref\n0 %d\n0000000000 65535 f \n", objects + 1);
    for (page = 1; page <= objects; page++)
        buf_addf(out, "%010ld 00000 n \n", offsets[page]);
    buf_addf(out, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n", objects + 1, i);
    free(obj.data);
    free(offsets);
}

/* The text of a report's commands: its titles and table rows, as CSV or as a PDF */
void report_export(char *commands, int pdf, Buf *out)
{
    char *record, *save, *value, *cell, *cellSave, **lines = 0;
    int count = 0, first;
    Buf line = {0};
    for (record = strtok_r(commands, "\x1e", &save); record; record = strtok_r(0, "\x1e", &save)) {
        if (!(value = strchr(record, '\x1f')))
            continue;
        *value++ = 0;
        line.len = 0;
        buf_add(&line, "");
        if (!strcmp(record, "SectionTitle") || !strcmp(record, "TableTitle"))
            cell_text(value, &line);
        else if (!strncmp(record, "TableRow", 8) || !strcmp(record, "TableTitleRow") || !strcmp(record, "TableSummaryRow") ||
                 !strcmp(record, "TableSolidRow")) {
            first = 1;
            for (cell = strtok_r(value, "\t", &cellSave); cell; cell = strtok_r(0, "\t", &cellSave)) {
                Buf text = {0};
                if (!strncmp(cell, "\x01" "Chart\x01", 7))
                    continue;
                cell_text(cell, &text);
                buf_add(&line, first ? "" : pdf ? "   " : ",");
                if (!pdf && text.data && strpbrk(text.data, ",\"")) {
                    buf_add(&line, "\"");
                    for (cell = text.data; *cell; cell++)
                        buf_addf(&line, *cell == '"' ? "\"\"" : "%c", *cell);
                    buf_add(&line, "\"");
                } else
                    buf_add(&line, text.data ? text.data : "");
                first = 0;
                free(text.data);
            }
        } else
            continue;
        lines = realloc(lines, sizeof(char *) * (count + 1));
        lines[count++] = strdup(line.data);
    }
    if (pdf)
        write_pdf(lines, count, out);
    for (first = 0; first < count; first++) {
        if (!pdf)
            buf_addf(out, "%s\r\n", lines[first]);
        free(lines[first]);
    }
    free(lines);
    free(line.data);
}
