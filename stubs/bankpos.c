/*
 * Stand-in for the bank card terminal's native library (bankpos.dll), which drives a device
 * that is not on this machine. It exports mispos(request, response): it reads the 643-character
 * request that CCBCHelper.GetRequestStr writes and writes the 726-byte reply that
 * CCBCHelper.GetResponseByBytes reads, approving every well-formed pay, query or refund.
 * Like the device waiting for the card, it first waits BANKPOS_DELAY_MS milliseconds when set.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define REQUEST_LEN 643
#define RESPONSE_LEN 726

static int trace_no = 0;

/* Copies text into a field of the given width, left-aligned and space-padded. */
static void put(char *response, int offset, int width, const char *text, int len)
{
    memset(response + offset, ' ', width);
    memcpy(response + offset, text, len < width ? len : width);
}

int mispos(char *request, char *response)
{
    size_t len = strlen(request);
    char trans[3] = "";
    char buf[32];
    time_t now;
    struct tm *tm;
    const char *delay = getenv("BANKPOS_DELAY_MS");

    if (delay) {
        long ms = atol(delay);
        struct timespec wait = { ms / 1000, ms % 1000 * 1000000L };
        /* The runtime's signals cut a sleep short; sleep on for what is left. */
        while (nanosleep(&wait, &wait) == -1 && errno == EINTR)
            ;
    }
    now = time(NULL);
    tm = localtime(&now);

    if (len >= 22)
        memcpy(trans, request + 20, 2);
    int ok = len == REQUEST_LEN && (!strcmp(trans, "06") || !strcmp(trans, "19") || !strcmp(trans, "18"));

    memset(response, ' ', RESPONSE_LEN);
    put(response, 0, 2, ok ? "00" : "30", 2);
    put(response, 70, 40, ok ? "approved" : "bad request", ok ? 8 : 11);
    put(response, 171, 2, trans, strlen(trans));
    if (len >= 34)
        put(response, 46, 12, request + 22, 12);
    snprintf(buf, sizeof buf, "%06d", ++trace_no % 1000000);
    put(response, 40, 6, buf, 6);
    strftime(buf, sizeof buf, "%Y%m%d", tm);
    put(response, 139, 8, buf, 8);
    strftime(buf, sizeof buf, "%H%M%S", tm);
    put(response, 147, 6, buf, 6);
    /* remark1: the order number and the pay number, 30 characters each, as received. */
    if (len >= 120)
        put(response, 214, 512, request + 60, 60);
    return 0;
}
