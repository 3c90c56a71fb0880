/* Stand-in for shlwapi.dll StrCmpLogicalW, SourceExpander's natural sort for sort:name (Mono maps
   shlwapi.dll here through Cmd4Printer.dll.config): runs of digits compare by their number, other
   characters without case. Strings are UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b)
    {
        if (digit(*a) && digit(*b))
        {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *ea = a, *eb = b;
            while (digit(*ea)) ea++;
            while (digit(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
