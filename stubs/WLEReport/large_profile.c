/* Writes the hit records of the stand-in's large sample profile (profiles/large/hits.log), on which a report runs long
   enough to be cancelled: 600,000 hits over ninety days by 6,000 visitors. The build runs it; the file is not kept. */
#include <stdio.h>
#include <stdlib.h>

int main(int argc, char **argv)
{
    static const char *pages[] = { "/", "/index.html", "/products/widget.html", "/products/gadget.html", "/blog/post-1.html",
                                   "/contact.html", "/download/setup.exe", "/order/thank-you.html" };
    static const char *referrers[] = { "-", "https://www.google.com/search?q=widgets", "https://news.example.org/article/42" };
    static const char *countries[] = { "US", "DE", "GB", "FR", "JP", "CA", "BR", "IN" };
    FILE *f = fopen(argv[1], "w");
    unsigned seed = 7;
    long i;
    if (!f)
        return 1;
    for (i = 0; i < 600000; i++) {
        int day = (int)(i * 90 / 600000), second = rand_r(&seed) % 86400, visitor = rand_r(&seed) % 6000;
        fprintf(f, "2026-%02d-%02d %02d:%02d:%02d\t10.%d.%d.%d\t%s\t%s\t%s\n", 8 + day / 30, day % 30 + 1, second / 3600,
                second / 60 % 60, second % 60, visitor / 65536, visitor / 256 % 256, visitor % 256, countries[visitor % 8],
                pages[rand_r(&seed) % 8], referrers[rand_r(&seed) % 3]);
    }
    return fclose(f) != 0;
}
