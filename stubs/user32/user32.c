/*
 * Stand-in for the Windows window API (user32.dll) on Linux: the functions that the engine
 * imports with DllImport("user32.dll"), built into libuser32.so and mapped for mono by
 * Cyvovel.SapGui.dll.config. There are no native windows here, so every call succeeds on the
 * window handle it is given: PrintWindow leaves the bitmap blank, GetDpiForWindow answers 96
 * (or the value of the environment variable USER32_STANDIN_DPI),
 * GetWindowRect gives a plain rectangle, IsIconic answers "not minimized". The mouse is read from
 * the environment variable USER32_STANDIN_MOUSE, "x,y,buttons" (buttons 1: the left one is down).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;
typedef void *HWND;
typedef void *HDC;

typedef struct
{
    int32_t left;
    int32_t top;
    int32_t right;
    int32_t bottom;
} RECT;

/* Size of the plain rectangle GetWindowRect gives for any window. */
#define STUB_WINDOW_WIDTH 1024
#define STUB_WINDOW_HEIGHT 768

typedef struct
{
    int32_t x;
    int32_t y;
} POINT;

static void Mouse(int *x, int *y, int *buttons)
{
    const char *mouse = getenv("USER32_STANDIN_MOUSE");
    *x = *y = *buttons = 0;
    if (mouse)
    {
        sscanf(mouse, "%d,%d,%d", x, y, buttons);
    }
}

BOOL GetCursorPos(POINT *point)
{
    int buttons;
    Mouse(&point->x, &point->y, &buttons);
    return 1;
}

/* Only the left mouse button (VK_LBUTTON) can be down. */
short GetAsyncKeyState(int vKey)
{
    int x, y, buttons;
    Mouse(&x, &y, &buttons);
    return vKey == 1 && (buttons & 1) ? (short)0x8000 : 0;
}

BOOL SetForegroundWindow(HWND hWnd)
{
    return 1;
}

BOOL ShowWindow(HWND hWnd, int nCmdShow)
{
    return 1;
}

BOOL IsIconic(HWND hWnd)
{
    return 0;
}

BOOL MoveWindow(HWND hWnd, int x, int y, int nWidth, int nHeight, BOOL bRepaint)
{
    return 1;
}

int GetDpiForWindow(HWND hwnd)
{
    const char *dpi = getenv("USER32_STANDIN_DPI");
    return dpi ? atoi(dpi) : 96;
}

BOOL GetWindowRect(HWND hWnd, RECT *lpRect)
{
    lpRect->left = 0;
    lpRect->top = 0;
    lpRect->right = STUB_WINDOW_WIDTH;
    lpRect->bottom = STUB_WINDOW_HEIGHT;
    return 1;
}

/* The bitmap behind hdcBlt is left as it is: a blank placeholder capture. */
BOOL PrintWindow(HWND hWnd, HDC hdcBlt, unsigned int nFlags)
{
    return 1;
}

void keybd_event(unsigned char bVk, unsigned char bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
}
