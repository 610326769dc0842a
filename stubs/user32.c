/* Stand-in for Windows' user32.dll, which this machine lacks: it exports only the calls that
   the program imports, and each succeeds and does nothing. Build: cc -shared -fPIC -o libuser32.so user32.c */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    return 0;
}

int ShowScrollBar(void *hwnd, int bar, int show)
{
    return 1;
}
