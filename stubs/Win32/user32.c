/* Stand-in for the few Windows API calls (user32.dll, kernel32.dll) the plug-in makes: a thread-scoped
   window hook that answers AutoCAD's "save changes" dialog. There are no Windows dialogs here, so the hook
   is accepted and never called; the window queries find nothing. Built as libuser32.so next to the
   assemblies; FentaLix.dll.config maps user32.dll and kernel32.dll to it for Mono. */
#include <stdint.h>
#include <pthread.h>

static int hooks;

void *SetWindowsHookEx(int idHook, void *proc, void *module, uint32_t threadId) { return (void *)(intptr_t)++hooks; }
int UnhookWindowsHookEx(void *hook) { return hook != 0; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam) { return 0; }
int GetClassName(void *hwnd, void *buffer, int max) { return 0; }
int GetWindowText(void *hwnd, void *buffer, int max) { return 0; }
int PostMessage(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)(uintptr_t)pthread_self(); }
