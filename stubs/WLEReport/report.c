/* Stand-in for WLEReport.dll (see wlereport.h): report contents. */
#include "wlereport.h"

int report_table_list(Session *s, Buf *out)
{
    return errAnotherError;
}

int report_filters(Session *s, Buf *out)
{
    return errAnotherError;
}

int report_create(Session *s, const char *uid, const char *item, int startDay, int endDay, const char *state, Buf *out, int csv)
{
    return errAnotherError;
}
