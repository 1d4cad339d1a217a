/* Stand-in for Windows' user32.dll, which does not exist under Mono: only the functions
 * NativeMethods declares. Mono resolves "user32.dll" to libuser32.so beside the program.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 * Hotkeys always register (no WM_HOTKEY ever comes); each call and key event is printed to stderr. */
#include <stdint.h>
#include <stdio.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; void *dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

int RegisterHotKey(void *hwnd, int id, unsigned fsModifiers, unsigned vk)
{
    fprintf(stderr, "RegisterHotKey: id %d modifiers 0x%X vk 0x%02X\n", id, fsModifiers, vk);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    fprintf(stderr, "UnregisterHotKey: id %d\n", id);
    return 1;
}

unsigned SendInput(unsigned count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    for (unsigned i = 0; i < count; i++) {
        const KEYBDINPUT *k = &inputs[i].u.ki;
        if (inputs[i].type != INPUT_KEYBOARD) continue;
        const char *dir = (k->dwFlags & KEYEVENTF_KEYUP) ? "up" : "down";
        if (k->dwFlags & KEYEVENTF_UNICODE) fprintf(stderr, "SendInput: U+%04X %s\n", k->wScan, dir);
        else fprintf(stderr, "SendInput: vk 0x%02X %s\n", k->wVk, dir);
    }
    return count;
}
