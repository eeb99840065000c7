/* STAND-IN for the Win32 entry points that INK.exe and INK-Maintenance.exe reach when they run here
 * under Mono (Linux has no shell32/kernel32/cfgmgr32). Each answers as plainly as its meaning allows.
 * LoadLibraryEx and GetProcAddress are deliberately absent: the licence gate stays shut.
 * Build: gcc -shared -fPIC -o libinkwin32.so inkwin32.c ; mapped by win32.dllmap.config. */
#include <stdint.h>
#include <time.h>

/* shell32: the taskbar identity has no meaning here; succeed (S_OK). */
int SetCurrentProcessExplicitAppUserModelID(const void *appId) { (void)appId; return 0; }

/* kernel32: monotonic milliseconds since boot. */
uint64_t GetTickCount64(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u;
}

/* cfgmgr32: no USB device is attached here, so the device ID list is empty (CR_SUCCESS). */
unsigned CM_Get_Device_ID_List_SizeW(unsigned *length, const void *filter, unsigned flags) {
    (void)filter; (void)flags; *length = 1; return 0;
}
unsigned CM_Get_Device_ID_ListW(const void *filter, uint16_t *buffer, unsigned length, unsigned flags) {
    (void)filter; (void)flags; if (length > 0) buffer[0] = 0; return 0;
}
