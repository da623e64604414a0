/* Stand-in for user32's ShowWindow, which Calravan calls through DllImport and Mono does not
   have. A terminal cannot be hidden, so it keeps the state asked for and answers, as Windows
   does, whether the window was visible before. Built into libuser32.so. */
#include <stdint.h>

static int visible = 1;

int ShowWindow(intptr_t window, int command)
{
    int was = window != 0 && visible;
    if (window != 0) visible = command != 0;
    return was;
}
