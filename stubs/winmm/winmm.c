/*
 * Stand-in for winmm.dll on Linux, so the program's MIDI layer and joystick controller run in
 * tests. It is not the Windows library: it has one MIDI output and one MIDI input joined as a
 * loopback cable (a short message sent out reaches the started input's callback as MIM_DATA, on
 * the sending thread), an error code for every other device number, and one joystick whose
 * position a test sets with stubJoySetPos.
 */
#include <stdint.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define JOYERR_UNPLUGGED 167
#define MIM_DATA 0x3C3

typedef void (*midi_callback)(void *handle, uint32_t msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

static void *const out_handle = (void *)0x1001;
static void *const in_handle = (void *)0x2001;
static int out_open, in_open, in_started;
static midi_callback in_callback;
static uintptr_t in_instance;

static void copy_name(uint16_t *dest, const char *name)
{
    int i = 0;
    for (; name[i] && i < 31; i++)
        dest[i] = (uint16_t)name[i];
    dest[i] = 0;
}

int midiOutGetNumDevs(void) { return 1; }
int midiInGetNumDevs(void) { return 1; }

/* wMid, wPid, vDriverVersion, szPname[32] and the rest, as the caps structs lay them out */
int midiOutGetDevCapsW(uintptr_t id, uint8_t *caps, uint32_t size)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (size < 8 + 64) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    copy_name((uint16_t *)(caps + 8), "Loopback Out");
    return MMSYSERR_NOERROR;
}

int midiInGetDevCapsW(uintptr_t id, uint8_t *caps, uint32_t size)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (size < 8 + 64) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    copy_name((uint16_t *)(caps + 8), "Loopback In");
    return MMSYSERR_NOERROR;
}

int midiOutOpen(void **handle, uint32_t id, void *callback, uintptr_t instance, uint32_t flags)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (out_open) return MMSYSERR_ALLOCATED;
    out_open = 1;
    *handle = out_handle;
    return MMSYSERR_NOERROR;
}

int midiOutClose(void *handle)
{
    if (handle != out_handle || !out_open) return MMSYSERR_INVALHANDLE;
    out_open = 0;
    return MMSYSERR_NOERROR;
}

int midiOutShortMsg(void *handle, uint32_t msg)
{
    if (handle != out_handle || !out_open) return MMSYSERR_INVALHANDLE;
    if (in_started && in_callback)
        in_callback(in_handle, MIM_DATA, in_instance, msg, 0);
    return MMSYSERR_NOERROR;
}

int midiInOpen(void **handle, uint32_t id, midi_callback callback, uintptr_t instance, uint32_t flags)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (in_open) return MMSYSERR_ALLOCATED;
    in_open = 1;
    in_callback = callback;
    in_instance = instance;
    *handle = in_handle;
    return MMSYSERR_NOERROR;
}

int midiInStart(void *handle)
{
    if (handle != in_handle || !in_open) return MMSYSERR_INVALHANDLE;
    in_started = 1;
    return MMSYSERR_NOERROR;
}

int midiInStop(void *handle)
{
    if (handle != in_handle || !in_open) return MMSYSERR_INVALHANDLE;
    in_started = 0;
    return MMSYSERR_NOERROR;
}

int midiInClose(void *handle)
{
    if (handle != in_handle || !in_open) return MMSYSERR_INVALHANDLE;
    in_open = in_started = 0;
    in_callback = 0;
    return MMSYSERR_NOERROR;
}

/* JOYINFOEX: dwSize, dwFlags, X, Y, Z, R, U, V, buttons, button number, POV, two reserved */
static uint32_t joy_x = 32767, joy_y = 32767, joy_r = 32767;

int joyGetNumDevs(void) { return 16; }

int joyGetPosEx(uint32_t id, uint32_t *info)
{
    if (id != 0) return JOYERR_UNPLUGGED;
    if (info[0] < 13 * 4) return MMSYSERR_INVALPARAM;
    memset(info + 2, 0, 11 * 4);
    info[2] = joy_x;
    info[3] = joy_y;
    info[5] = joy_r;
    return MMSYSERR_NOERROR;
}

void stubJoySetPos(uint32_t x, uint32_t y, uint32_t r)
{
    joy_x = x;
    joy_y = y;
    joy_r = r;
}
