/*
 * Stand-in for Windows' kernel32.dll, winscard.dll (PC/SC) and setupapi.dll, and for the ACS NFC
 * reader with the card or phone that lies on it, none of which exists on this machine. The build
 * compiles this file with gcc into libkernel32.dll.so, libwinscard.dll.so and libsetupapi.dll.so
 * beside the program, the names .NET probes for those imports on Linux.
 */
#include <stddef.h>

/* kernel32: there is no Windows handle here, so Main takes its Console stream fallback. */
void *GetStdHandle(int nStdHandle)
{
    (void)nStdHandle;
    return NULL;
}
