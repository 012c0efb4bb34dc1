/*
 * Stand-in for Windows' user32.dll, built as libuser32.dll.so so that the launcher's P/Invoke
 * finds it on Linux. A message box is Windows UI: MessageBoxW writes "caption: text" (UTF-16
 * turned into UTF-8) on standard error and returns IDOK (1), the one answer that a box with
 * only an OK button has.
 */
#include <stdint.h>
#include <stdio.h>

static void put_utf8(const uint16_t *text)
{
    while (text && *text)
    {
        uint32_t c = *text++;
        if (c >= 0xD800 && c < 0xDC00 && *text >= 0xDC00 && *text < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*text++ - 0xDC00);
        }
        if (c < 0x80)
        {
            fputc((int)c, stderr);
        }
        else if (c < 0x800)
        {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
        else if (c < 0x10000)
        {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
        else
        {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)hWnd;
    (void)type;
    put_utf8(caption);
    fputs(": ", stderr);
    put_utf8(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
