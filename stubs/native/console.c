/* Stand-in for the kernel32.dll console calls of ConsoleWriter (Mono maps kernel32.dll here through
   Cmd4Printer.dll.config). A standard handle is its file descriptor; GetConsoleMode tells whether it
   is a terminal, WriteConsoleW writes the UTF-16 text there as UTF-8. */
#include <stdint.h>
#include <unistd.h>

void *GetStdHandle(int n)
{
    return (void *)(intptr_t)(n == -11 ? 1 : n == -12 ? 2 : 0);
}

int GetConsoleMode(void *h, int *mode)
{
    *mode = 0;
    return isatty((int)(intptr_t)h);
}

int WriteConsoleW(void *h, const uint16_t *s, int n, int *written, void *reserved)
{
    char buf[4096];
    int len = 0;
    for (int i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (len > (int)sizeof buf - 4)
        {
            if (write((int)(intptr_t)h, buf, len) < 0) return 0;
            len = 0;
        }
        if (c < 0x80) buf[len++] = (char)c;
        else if (c < 0x800) { buf[len++] = 0xC0 | (c >> 6); buf[len++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { buf[len++] = 0xE0 | (c >> 12); buf[len++] = 0x80 | ((c >> 6) & 0x3F); buf[len++] = 0x80 | (c & 0x3F); }
        else { buf[len++] = 0xF0 | (c >> 18); buf[len++] = 0x80 | ((c >> 12) & 0x3F); buf[len++] = 0x80 | ((c >> 6) & 0x3F); buf[len++] = 0x80 | (c & 0x3F); }
    }
    if (len > 0 && write((int)(intptr_t)h, buf, len) < 0) return 0;
    *written = n;
    return 1;
}
