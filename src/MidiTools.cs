/*
 * Wraps winmm's MIDI functions for managed callers. The public methods take int and long arguments
 * and convert them to the unsigned and pointer-sized types that the private DllImport declarations
 * use. Device counts and capability queries let callers list devices. The open calls fill a handle
 * that callers keep as a long and pass back to the close, short-message, start and stop calls.
 * Each method returns winmm's result code.
 */
using System;
using System.Runtime.InteropServices;

namespace BriroFen
{
    /// <summary>
    /// The calls into winmm's MIDI API. Handles are kept as long by the interfaces and turned back
    /// into pointer-sized values here, so the same code runs in 32- and 64-bit processes.
    /// </summary>
    public static class MidiTools
    {
        /// <summary>
        /// The msg value winmm passes to an input callback when a short MIDI message arrives.
        /// </summary>
        public const uint MIM_DATA = 0x3C3;

        /// <summary>
        /// Only the success code is named; any non-zero result is an error.
        /// </summary>
        public enum MidiError
        {
            MMSYSERR_NOERROR = 0
        }

        /// <summary>
        /// winmm calls this for each incoming message; param1 holds the short message.
        /// </summary>
        public delegate void MidiCallback(IntPtr handle, uint msg, uint instance, uint param1, uint param2);

        /// <summary>
        /// Field order and sizes follow winmm's wide-character output capabilities structure.
        /// szPname is marshalled inline as 32 UTF-16 characters, so callers pass the marshalled
        /// size of the struct as iSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MidiOutCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public ushort wTechnology;
            public ushort wVoices;
            public ushort wNotes;
            public ushort wChannelMask;
            public uint dwSupport;
        }

        /// <summary>
        /// Same layout as MidiOutCaps up to the name, followed only by the support flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MidiInCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwSupport;
        }

        [DllImport("winmm.dll")]
        public static extern int midiOutGetNumDevs();

        [DllImport("winmm.dll")]
        public static extern int midiInGetNumDevs();

        /// <summary>
        /// The int goes through uint before UIntPtr, so a negative device number wraps instead of
        /// throwing: -1 becomes 0xFFFFFFFF.
        /// </summary>
        public static int midiOutGetDevCaps(int iDeviceNum, ref MidiOutCaps caps, uint iSize)
        {
            return midiOutGetDevCapsW((UIntPtr)(uint)iDeviceNum, ref caps, iSize);
        }

        public static int midiInGetDevCaps(int iDeviceNum, ref MidiInCaps caps, uint iSize)
        {
            return midiInGetDevCapsW((UIntPtr)(uint)iDeviceNum, ref caps, iSize);
        }

        /// <summary>
        /// winmm calls the delegate from unmanaged code, so the caller must keep a reference to it
        /// for as long as the device stays open. On success, handle holds the new device handle.
        /// </summary>
        public static int midiOutOpen(ref IntPtr handle, int iDeviceNum, MidiCallback callback, int iInstance, int iFlags)
        {
            return midiOutOpen(ref handle, (uint)iDeviceNum, callback, (UIntPtr)(uint)iInstance, (uint)iFlags);
        }

        public static int midiOutClose(long handle)
        {
            return midiOutClose(new IntPtr(handle));
        }

        /// <summary>
        /// iMessage is the packed short message; the cast to uint keeps its bits unchanged.
        /// </summary>
        public static int midiOutShortMsg(long handle, int iMessage)
        {
            return midiOutShortMsg(new IntPtr(handle), (uint)iMessage);
        }

        /// <summary>
        /// Unlike midiOutOpen, instance is passed through at pointer size. flags is narrowed to the
        /// 32 bits that winmm's flags parameter takes.
        /// </summary>
        public static int midiInOpen(ref IntPtr handle, int iDeviceNum, MidiCallback callback, UIntPtr instance, UIntPtr flags)
        {
            return midiInOpen(ref handle, (uint)iDeviceNum, callback, instance, (uint)flags);
        }

        public static int midiInStart(long handle)
        {
            return midiInStart(new IntPtr(handle));
        }

        public static int midiInStop(long handle)
        {
            return midiInStop(new IntPtr(handle));
        }

        public static int midiInClose(long handle)
        {
            return midiInClose(new IntPtr(handle));
        }

        /// <summary>
        /// ExactSpelling binds directly to the wide export, which matches the Unicode layout of the
        /// caps structs.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int midiOutGetDevCapsW(UIntPtr uDeviceID, ref MidiOutCaps caps, uint iSize);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int midiInGetDevCapsW(UIntPtr uDeviceID, ref MidiInCaps caps, uint iSize);

        [DllImport("winmm.dll")]
        private static extern int midiOutOpen(ref IntPtr handle, uint uDeviceID, MidiCallback callback, UIntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern int midiOutClose(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int midiOutShortMsg(IntPtr handle, uint iMessage);

        [DllImport("winmm.dll")]
        private static extern int midiInOpen(ref IntPtr handle, uint uDeviceID, MidiCallback callback, UIntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern int midiInStart(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int midiInStop(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int midiInClose(IntPtr handle);
    }
}
