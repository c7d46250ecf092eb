/*
 * Stand-in for user32 (Win32 window painting) on systems without Windows, built into
 * libuser32.so so that Mono finds the functions ThemedControlBorder imports. There are no
 * Win32 windows here, so every function answers as for no window (false, null) and the
 * outline code runs and draws nothing.
 */
#include <stddef.h>

int GetComboBoxInfo(void *hwnd, void *info) { return 0; }
int GetWindowRect(void *hwnd, void *rect) { return 0; }
int ClientToScreen(void *hwnd, void *point) { return 0; }
void *GetWindowDC(void *hwnd) { return NULL; }
int ReleaseDC(void *hwnd, void *hdc) { return 0; }
int RedrawWindow(void *hwnd, void *update, void *region, unsigned int flags) { return 0; }
