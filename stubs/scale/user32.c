/* Stand-in for the Windows user32.dll calls the scale library uses to tell the POS host window
 * (PostMessage, SendMessage, EnableWindow). Each call is appended as one line to
 * $USER32_STUB_LOG, else user32_messages.txt in the working folder:
 *   PostMessage <hwnd> <msg> <wParam> <lParam>
 * There are no windows here; every call succeeds. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static void record(const char *call, intptr_t hwnd, long msg, intptr_t w, intptr_t l)
{
    const char *p = getenv("USER32_STUB_LOG");
    FILE *f = fopen(p && *p ? p : "user32_messages.txt", "a");
    if (!f) return;
    fprintf(f, "%s %ld %ld %ld %ld\n", call, (long)hwnd, msg, (long)w, (long)l);
    fclose(f);
}

int PostMessage(intptr_t hwnd, int msg, int wParam, int lParam)
{
    record("PostMessage", hwnd, msg, wParam, lParam);
    return 1;
}

int SendMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    record("SendMessage", hwnd, msg, wParam, lParam);
    return 0;
}

int EnableWindow(intptr_t hwnd, int enable)
{
    record("EnableWindow", hwnd, enable, 0, 0);
    return 0;
}
