/*
 * Stand-in for the Windows user32.dll and dwmapi.dll functions TinyShell calls through P/Invoke.
 * Mono maps both DLL names to this library (dllmap in TinyShell.exe.config, stubs/native/App.config);
 * every function answers success and changes nothing.
 */
#include <stdint.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef void *HWND;

BOOL SetForegroundWindow(HWND hWnd) { (void)hWnd; return 1; }
BOOL RegisterHotKey(HWND hWnd, int id, unsigned int fsModifiers, unsigned int vk) { (void)hWnd; (void)id; (void)fsModifiers; (void)vk; return 1; }
BOOL UnregisterHotKey(HWND hWnd, int id) { (void)hWnd; (void)id; return 1; }
BOOL AllowSetForegroundWindow(uint32_t dwProcessId) { (void)dwProcessId; return 1; }
HRESULT DwmSetWindowAttribute(HWND hwnd, uint32_t dwAttribute, const void *pvAttribute, uint32_t cbAttribute)
{
    (void)hwnd; (void)dwAttribute; (void)pvAttribute; (void)cbAttribute;
    return 0; /* S_OK */
}
