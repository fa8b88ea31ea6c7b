using System;
namespace BriroFen
{
    public class MidiOutInterface
    {
        private double lMilliSecsLastSend = 0;
        private double lMilliSecsBetweenSends = -1;

        public MidiTools.MidiOutCaps mocCaps { get; set; }  // device capabilities
        public int iDeviceNum { get; set; }                 // current device number

        public int iHandle { get; set; } = -1;                 // midi handle for this device
        public string sName
        {
            get { return mocCaps.szPname; }
        }

        public int Open()
        {
            int ires = 0;
            int handle = 0;
            if (iHandle == -1)
            {
                ires = MidiTools.midiOutOpen(ref handle, iDeviceNum, null, 0, MidiTools.CALLBACK_NULL);
                if (ires == 0)            // ok
                {
                    iHandle = handle;
                }
            }
            return ires;
        }
        public int Close()
        {
            int ires = 0;
            if (iHandle != -1)
            {
                ires = MidiTools.midiOutClose(iHandle);
                if (ires == 0)            // ok
                {
                    iHandle = -1;
                }
            }
            return ires;
        }

        public int outCC(byte channel, byte ccnum, int value, bool bHiRes = true)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) >= lMilliSecsBetweenSends) 
            {
                if (bHiRes == true && ccnum >= 1 && ccnum <= 32)
                {
                    byte msgtype = (byte)(0xB0 + channel);
                    msg = (((ushort)value >> 7) << 16) + (ccnum << 8) + msgtype;
                    MidiTools.midiOutShortMsg(iHandle, msg);
                    msg = (((value & 127) << 16) + ((ccnum+32) << 8) + msgtype);
                    lMilliSecsLastSend = now;
                    return MidiTools.midiOutShortMsg(iHandle, msg);
                }
                else
                {
                    byte msgtype = (byte)(0xB0 + channel);
                    msg = ((byte)value << 16) + (ccnum << 8) + msgtype;
                    lMilliSecsLastSend = now;
                    return MidiTools.midiOutShortMsg(iHandle, msg);
                }
            }
            return 12;
        }
        public int outNoteOnOrOff(byte channel, byte note, int vel, bool bIsNoteOn)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte msgtype = (byte)((bIsNoteOn ? 0x90 : 0x80) + channel);
                msg = ((byte)vel << 16) + (note << 8) + msgtype;
                lMilliSecsLastSend = now;
                return MidiTools.midiOutShortMsg(iHandle, msg);
            }
            return 12;
        }
        public int outPitchBend(byte channel, int value)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) > lMilliSecsBetweenSends)
            {
                byte msgtype = (byte)(0xE0 + channel);
                msg = ((value >> 7) << 16) + ((value & 127) << 8) + msgtype;
                lMilliSecsLastSend = now;
                return MidiTools.midiOutShortMsg(iHandle, msg);
            }
            return 12;
        }
        public int outAftertouch(byte channel, int value)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte msgtype = (byte)(0xD0 + channel);
                msg = ((byte)value << 8) + msgtype;
                lMilliSecsLastSend = now;
                return MidiTools.midiOutShortMsg(iHandle, msg);
            }
            return 12;
        }
        public int outProgramChange(byte channel, int value)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                byte msgtype = (byte)(0xC0 + channel);
                msg = ((byte)value << 8)  + msgtype;
                lMilliSecsLastSend = now;
                return MidiTools.midiOutShortMsg(iHandle, msg);
            }
            return 12;
        }

        public int outShort(int iShort)
        {
            int msg;
            Open();
            long now = DateTime.Now.Ticks / 10000;
            if ((now - lMilliSecsLastSend) >= lMilliSecsBetweenSends)
            {
                msg = iShort;
                lMilliSecsLastSend = now;
                return MidiTools.midiOutShortMsg(iHandle, msg);
            }
            return 12;
        }
    }
}
