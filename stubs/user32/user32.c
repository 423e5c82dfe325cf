/* Stand-in for the two user32.dll calls the shell's title bar makes. Mono loads it as
   libuser32.dll.so beside the exe. Moving the window is the OS's part and is not rebuilt. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, int wParam, int lParam) { return 0; }
