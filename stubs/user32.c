/* Stand-in for Windows' user32.dll on Linux: a plain replacement, not the real library.
 * Chrome.Cue calls SendMessageW(EM_SETCUEBANNER) to show a hint in the search box; Mono has no
 * user32, so this library answers that call. It sets no cue banner and returns 0.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c */
#include <stdint.h>

intptr_t SendMessageW(void *window, int message, intptr_t wparam, const void *lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
