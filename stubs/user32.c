/* Stand-in for Windows' user32.dll, for running the tray host under Mono.
   It holds just the four functions the program imports. It can't deliver
   global hotkeys, so RegisterHotKey fails and the program takes its own
   path for that; ShowWindow changes no window. */

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int key) {
  return 0;
}

int UnregisterHotKey(void *hwnd, int id) {
  return 1;
}

int ShowWindow(void *hwnd, int command) {
  return 0;
}

int SetProcessDPIAware(void) {
  return 1;
}
