/* Stand-in for the two Windows user32 entries the add-in calls, for running under Mono on Linux, where
   no user32 exists. There is no Win32 edit control to take a cue banner and no Win32 GUI object count:
   SendMessage reports the message as not handled (0), GetGuiResources reports no objects (0).
   src/AlredexTools.dll.config maps user32.dll here on non-Windows systems. */
int SendMessageW(void *hWnd, int msg, int wParam, const void *lParam) { (void)hWnd; (void)msg; (void)wParam; (void)lParam; return 0; }
int SendMessage(void *hWnd, int msg, int wParam, const void *lParam) { return SendMessageW(hWnd, msg, wParam, lParam); }
int GetGuiResources(void *hProcess, int uiFlags) { (void)hProcess; (void)uiFlags; return 0; }
