/*
 * Converts between MIDI note numbers and names such as "C#4", and drives Windows MIDI devices
 * through the MidiTools wrappers. MidiOutInterface opens its output device on demand and packs
 * channel messages into the single int that midiOutShortMsg takes: status in the low byte, first
 * data byte in bits 8-15, second in bits 16-23. All its send methods share one last-send time used
 * for throttling. MidiInInterface opens its input device with a callback that unpacks incoming
 * short messages and raises a note, program change, CC or catch-all event. Start and Stop open and
 * close that device.
 */
using System;
using System.Windows;

namespace BriroFen {
    using static MidiTools;

    public static class MidiNoteName {
        /// <summary>
        /// Sharp-only names indexed by note % 12, so GetNoteName never produces flats.
        /// </summary>
        private static string[] sNoteName = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>
        /// Accepts a letter, an optional '#' or 'b' and an optional signed octave, ignoring case
        /// and spaces; a missing octave means octave 0. Returns -1 for null, empty input (s[0]
        /// throws and is caught), an unknown letter, an unparsable octave or a result outside
        /// 0..127. Example: "c# 4" becomes "C#4", so 25 + 4 * 12 = 73.
        /// </summary>
        public static int GetNoteNumber(string sNoteName)
        {
            int iNote;
            string s;
            int iOctave = 0;
            int iChars = 1;
            if (sNoteName == null)
                return -1;
            try
            {
                s = sNoteName.ToUpperInvariant().Replace(" ", ""); //remove spaces, make uppercase
                switch (s[0])
                {
                    // Base values are octave 0 with C0 = 24, so each octave adds 12 and "C-2"
                    // gives 24 - 24 = 0.
                    case 'C': iNote = 24; break;
                    case 'D': iNote = 26; break;
                    case 'E': iNote = 28; break;
                    case 'F': iNote = 29; break;
                    case 'G': iNote = 31; break;
                    case 'A': iNote = 33; break;
                    case 'B': iNote = 35; break;
                    default: return -1;
                }
                if (s.Length > 1)
                {
                    if (s[1] == '#')
                    {
                        iNote++;
                        iChars = 2;
                    }
                    else if (s[1] == 'B') 
                    {
                        // Uppercasing turns a flat sign 'b' into 'B', so "Bb3" gives 35 - 1 + 36 =
                        // 70.
                        iNote--;
                        iChars = 2;
                    }
                    else
                    {
                        iChars = 1;
                    }
                }
                if (iChars >= s.Length)
                    iOctave = 0;
                else
                {
                    // Everything after the letter and accidental must parse as one int, sign
                    // allowed, so "C#x" returns -1.
                    if (!int.TryParse(s.Substring(iChars), out iOctave))
                        return -1;
                }
                iNote = iNote + iOctave * 12;
                if (iNote < 0 || iNote > 127)
                    iNote = -1;
                return iNote;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Inverse of GetNoteNumber for 0..127; anything else gives an empty string.
        /// </summary>
        public static string GetNoteName(int iNote)
        {
            if (iNote < 0 || iNote > 127)
                return "";
            else
            {
                // Integer division truncates toward zero, so below 24 the quotient is one too high
                // unless the note is a multiple of 12. For 13 it is -11 / 12 = 0, corrected to -1
                // for "C#-1"; 12 gives -1 for "C-1" unchanged; 60 gives "C3".
                int iOctave = (iNote - 24) / 12;
                if (iNote < 24 && iNote % 12 != 0)
                    iOctave--;       // C-2 is 0
                return sNoteName[iNote % 12] + iOctave.ToString(); // 24 is C0
            }
        }
    }
    /// <summary>
    /// Wraps one output device chosen by iDeviceNum; iHandle is -1 while the device is closed.
    /// </summary>
    public class MidiOutInterface {
        public MidiTools.MidiOutCaps mocCaps { get; set; }
        public int iDeviceNum { get; set; }
        public long iHandle { get; set; } = -1;
        /// <summary>
        /// Minimum gap in milliseconds between sends, compared against the time since
        /// lMilliSecsLastSend.
        /// </summary>
        private long lMilliSecsBetweenSends = -1;
        /// <summary>
        /// Shared by every send method, so one throttle covers all message kinds on this device.
        /// </summary>
        private long lMilliSecsLastSend = 0;
        public string sName { get { return mocCaps.szPname; } }

        /// <summary>
        /// Returns 0 without calling the device when already open; otherwise midiOutOpen's result,
        /// with the handle stored only on success.
        /// </summary>
        public int Open() {
            int iResult = 0;
            IntPtr lpMidiOutHandle = new IntPtr();
            if (iHandle == -1)  // don't reopen if already open
            {
                iResult = midiOutOpen(ref lpMidiOutHandle, iDeviceNum, null, 0, 0);
                if (iResult == (int)MidiError.MMSYSERR_NOERROR)
                {
                    iHandle = (long)lpMidiOutHandle;
                }
            }
            return iResult;
        }
        /// <summary>
        /// On a failed close the handle is kept, so Close can be tried again.
        /// </summary>
        public int Close() {
            int iResult = 0;
            if (iHandle != -1) // don't close if already closed
            {
                iResult = MidiTools.midiOutClose(iHandle);
                if (iResult == (int)MidiError.MMSYSERR_NOERROR)
                {
                    iHandle = -1;
                }
            }
            return iResult;
        }
        /// <summary>
        /// Open runs on every send and its result is ignored; the caller sees only the send's
        /// result. The last-send time is updated only when a message goes out.
        /// </summary>
        public int outCC(byte channel, byte ccnum, int value, bool bHiRes = true) {
            Open();
            // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;

            if ((lMilliSecsNow - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                // For CC 1 to 31 a 14-bit value goes out as two messages, the high 7 bits on ccnum
                // and the low 7 bits on ccnum+32. For example, 1000 sends 7 then 104. Only the
                // second send's result is returned.
                if (bHiRes && ccnum >= 1 && ccnum <= 31)
                {
                    byte iStatusByte = (byte)(0xB0 + channel); // zero-based MIDI channel
                    int iShortMsgMSB = ((ushort)value >> 7) << 16;
                    iShortMsgMSB += (ccnum << 8) + iStatusByte;
                    MidiTools.midiOutShortMsg(iHandle, iShortMsgMSB);

                    int iShortMsgLSB = (((byte)value & 0x7F) << 16);
                    iShortMsgLSB += ((ccnum + 32) << 8) + iStatusByte;
                    lMilliSecsLastSend = lMilliSecsNow;
                    return midiOutShortMsg(iHandle, iShortMsgLSB);
                }
                else
                {
                    // Example: channel 0, CC 7, value 100 packs to 0x6407B0. The byte cast keeps
                    // only value's low 8 bits.
                    byte iStatusByte = (byte)(0xB0 + channel); // zero-based MIDI channel
                    int iShortMsg = ((byte)value << 16);
                    iShortMsg += (ccnum << 8) + iStatusByte;
                    lMilliSecsLastSend = lMilliSecsNow;
                    return midiOutShortMsg(iHandle, iShortMsg);
                }
            }
            return 12; // throttled
        }
        /// <summary>
        /// Example: channel 2, note 60, velocity 100, note on packs to 0x643C92; note off uses 0x82
        /// instead.
        /// </summary>
        public int outNoteOnOrOff(byte channel, byte note, int vel, bool bIsNoteOn) {
            Open();
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;
            if ((lMilliSecsNow - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte iStatusByte = bIsNoteOn ? (byte)(0x90 + channel) : (byte)(0x80 + channel) ; // zero-based MIDI channel
                int iShortMsg = (byte)vel << 16;
                iShortMsg += (note << 8) + iStatusByte;
                lMilliSecsLastSend = lMilliSecsNow;
                return midiOutShortMsg(iHandle, iShortMsg);
            }
            return 12; // throttled
        }
        public int outPitchBend(byte channel, int value) {
            Open();
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;

            // Uses a strict greater-than, so a send exactly one gap after the last is throttled
            // here but passes in the other send methods.
            if ((lMilliSecsNow - lMilliSecsLastSend) > lMilliSecsBetweenSends)
            {
                byte iStatusByte = (byte)(0xE0 + channel); // zero-based MIDI channel
                // The low 7 bits go in the first data byte and the rest in the second; centre
                // value 8192 on channel 0 packs to 0x4000E0.
                int iShortMsg = ((value >> 7) << 16) + ((value & 0x7F) << 8 ) + iStatusByte;
                lMilliSecsLastSend = lMilliSecsNow;
                return midiOutShortMsg(iHandle, iShortMsg);
            }
            return 12; // throttled
        }
        public int outAftertouch(byte channel, int value) {
            Open();
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;
            if ((lMilliSecsNow - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte iStatusByte = (byte)(0xD0 + channel); // zero-based MIDI channel
                // Channel pressure carries one data byte, so bits 16-23 stay zero.
                int iShortMsg = ((byte)value << 8) + iStatusByte;
                lMilliSecsLastSend = lMilliSecsNow;
                return midiOutShortMsg(iHandle, iShortMsg);
            }
            return 12; // throttled
        }
        public int outProgramChange(byte channel, int value) {
            Open();
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;
            if ((lMilliSecsNow - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte iStatusByte = (byte)(0xC0 + channel); // zero-based MIDI channel
                int iShortMsg = ((byte)value << 8) + iStatusByte;
                lMilliSecsLastSend = lMilliSecsNow;
                return midiOutShortMsg(iHandle, iShortMsg);
            }
            return 12; // throttled
        }
        /// <summary>
        /// The caller supplies the packed message; only the on-demand open and the throttle are
        /// applied.
        /// </summary>
        public int outShort(int iShort) {
            Open();
            long lMilliSecsNow = DateTime.Now.Ticks / 10000;
            if ((lMilliSecsNow - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                lMilliSecsLastSend = lMilliSecsNow;
                return midiOutShortMsg(iHandle, iShort);
            }
            return 12; // throttled
        }
}

    public class MidiNoteEventArgs : EventArgs {
        /// <summary>
        /// IsOn comes from the status nibble alone, so a note-on with velocity 0 arrives with IsOn
        /// true and Velocity 0.
        /// </summary>
        public MidiNoteEventArgs(int iNote, int iChannel, int iVelocity, bool bIsOn) {
            Note = iNote;
            Channel = iChannel;
            Velocity = iVelocity;
            IsOn = bIsOn;
        }
        public int Note { get; set; }
        public int Channel { get; set; }
        public int Velocity { get; set; }
        public bool IsOn { get; set; }
}
    public class MidiCCEventArgs : EventArgs {
        public MidiCCEventArgs(int iCC, int iChannel, int iValue) {
            CC = iCC;
            Channel = iChannel;
            Value = iValue;
        }
        public int CC { get; set; }
        public int Channel { get; set; }
        public int Value { get; set; }
}
    public class MidiProgChgEventArgs : EventArgs {
        public MidiProgChgEventArgs(int iChannel, int iProgram) {
            Channel = iChannel;
            Program = iProgram;
        }
        public int Channel { get; set; }
        public int Program { get; set; }
    }
    public class MidiOtherEventArgs : EventArgs {
        /// <summary>
        /// Command is the status with the channel bits cleared; ShortMessage is the whole packed
        /// message, so handlers can read its data bytes.
        /// </summary>
        public MidiOtherEventArgs(int iCommand, int iChannel, int iWholeShortMessage) {
            Command = iCommand;
            Channel = iChannel;
            ShortMessage = iWholeShortMessage;
        }
        public int Command { get; set; }
        public int Channel { get; set; }
        public int ShortMessage { get; set; }
    }
    /// <summary>
    /// Wraps one input device; iHandle is -1 while closed, and incoming messages are turned into
    /// events.
    /// </summary>
    public class MidiInInterface {
        public MidiTools.MidiInCaps micCaps { get; set; }
        public int iDeviceNum { get; set; }
        public long iHandle { get; set; } = -1;
        public string sName { get { return micCaps.szPname; } }
        public event EventHandler<MidiNoteEventArgs> MidiNoteEvent;
        public event EventHandler<MidiProgChgEventArgs> MidiProgChgEvent;
        public event EventHandler<MidiCCEventArgs> MidiCCEvent;
        public event EventHandler<MidiOtherEventArgs> MidiOtherEvent;
        /// <summary>
        /// Kept in a field so the delegate handed to the device stays reachable for as long as this
        /// object is; one held only by a local could be garbage collected while the device still
        /// calls it.
        /// </summary>
        private MidiTools.MidiCallback thisCallback;
        /// <summary>
        /// Stops and closes any open handle before reopening, so a second open never leaves the
        /// first handle behind.
        /// </summary>
        private int openWithCallback() {
            IntPtr lpMidiInHandle = new IntPtr();
            if (iHandle != -1)
            {
                MidiTools.midiInStop(iHandle);
                MidiTools.midiInClose(iHandle);
                iHandle = -1;
            }
            thisCallback = new MidiTools.MidiCallback(midiInCallback);
            int iResult = MidiTools.midiInOpen(ref lpMidiInHandle, iDeviceNum, thisCallback, UIntPtr.Zero, (UIntPtr)0x30000u); // callback function
            if (iResult == (int)MidiError.MMSYSERR_NOERROR)
            {
                iHandle = (long)lpMidiInHandle;
            }
            return iResult;
        }
        /// <summary>
        /// Only MIM_DATA messages are handled; param1 holds the status in its low byte and the data
        /// bytes in the next two. Each matched range raises one event and returns.
        /// </summary>
        public void midiInCallback(IntPtr handle, uint msg, uint instance, uint param1, uint param2) {
            if (msg == MIM_DATA) {
                int iCommandAndChannel = (int)param1 & 0xFF;
                if (iCommandAndChannel >= 0x80 && iCommandAndChannel <= 0x9F) {
                    // note on or off
                    int iChannel = iCommandAndChannel & 15;
                    int iNote = ((int)param1 & 0xFF00) >> 8;
                    int iVelocity = ((int)param1 & 0xFF0000) >> 16;
                    MidiNoteEvent?.Invoke(this, new MidiNoteEventArgs(iNote, iChannel, iVelocity, iCommandAndChannel >= 0x90)); // 0x9n is note on, 0x8n is note off
                    return;
                }
                if (iCommandAndChannel >= 0xC0 && iCommandAndChannel <= 0xCF) {
                    // Prog chg
                    int iChannel = iCommandAndChannel & 15;
                    int iProgram = ((int)param1 & 0xFF00) >> 8;
                    MidiProgChgEvent?.Invoke(this, new MidiProgChgEventArgs(iChannel, iProgram));
                    return;
                }
                if (iCommandAndChannel >= 0xB0 && iCommandAndChannel <= 0xBF)
                {
                    // cc value change
                    int iChannel = iCommandAndChannel & 15;
                    int iCC = ((int)param1 & 0xFF00) >> 8;
                    int iValue = ((int)param1 & 0xFF0000) >> 16;
                    MidiCCEvent?.Invoke(this, new MidiCCEventArgs(iCC, iChannel, iValue));
                    return;
                }
                // Any status below 0xF0 not matched above, such as pitch bend 0x4000E3, reaches
                // MidiOtherEvent as Command 0xE0, Channel 3. System messages from 0xF0 up raise
                // nothing.
                if (iCommandAndChannel < 0xF0) {
                    int iChannel = iCommandAndChannel & 15;
                    MidiOtherEvent?.Invoke(this, new MidiOtherEventArgs(iCommandAndChannel & 0xF0, iChannel, (int)param1)); // the command without its channel bits
                }
            }
        }
        /// <summary>
        /// A non-null delegate always yields a list, so each check is true exactly when the event
        /// has a handler. Only the note, CC and program change events count; a handler on
        /// MidiOtherEvent alone leads to Stop.
        /// </summary>
        public int StartOrStopIfSubscribedOrNot() {
            bool bHasSubscribers = false;
            if (MidiNoteEvent?.GetInvocationList() != null)
                bHasSubscribers = true;
            if (MidiCCEvent?.GetInvocationList() != null)
                bHasSubscribers = true;
            if (MidiProgChgEvent?.GetInvocationList() != null)
                bHasSubscribers = true;

            if (bHasSubscribers)
                return Start();
            else
                return Stop();
        }
        /// <summary>
        /// Returns 0 without restarting when a handle exists. If the open fails the handle stays -1
        /// and the open's error is returned.
        /// </summary>
        public int Start() {
            int iResult = -1;
            if (iHandle != -1)  // already started
                return 0;
            if (iHandle == -1) // first time
                iResult = openWithCallback();
            if (iHandle != -1)
                iResult = MidiTools.midiInStart(iHandle);
            return iResult;
        }
        /// <summary>
        /// The device is closed only after midiInStop succeeds, and the handle is cleared only
        /// after the close succeeds, so a failed Stop leaves the handle set for a retry.
        /// </summary>
        public int Stop() {
            int iResult = -1;
            if (iHandle == -1) // not started
                return 0;
            if (iHandle != -1)
                iResult = midiInStop(iHandle);
            if (iResult == 0)
                iResult = MidiTools.midiInClose(iHandle);
            if (iResult == 0)
                iHandle = -1;
            return iResult;
        }
    }
}
