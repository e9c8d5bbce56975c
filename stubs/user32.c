/*
 * Stand-in for Windows' user32.dll: the key state and foreground window the plug-in polls. The
 * runner sets them with StubSetKey and StubSetFocus. Window 1 is the game's own window, owned by
 * this process; window 2 belongs to another process.
 */
#include <unistd.h>
#include <stdint.h>

static int keys[256];
static int focused = 1;

short GetAsyncKeyState(int key)
{
    return key >= 0 && key < 256 && keys[key] ? (short)0x8000 : 0;
}

void *GetForegroundWindow(void)
{
    return (void *)(intptr_t)(focused ? 1 : 2);
}

unsigned GetWindowThreadProcessId(void *window, unsigned *owner)
{
    intptr_t handle = (intptr_t)window;
    if (handle != 1 && handle != 2)
    {
        *owner = 0;
        return 0;
    }
    *owner = handle == 1 ? (unsigned)getpid() : (unsigned)getppid();
    return *owner;
}

void StubSetKey(int key, int down)
{
    if (key >= 0 && key < 256)
    {
        keys[key] = down;
    }
}

void StubSetFocus(int value)
{
    focused = value;
}
