using System;

namespace BriroFen
{
    public class MidiNoteEventArgs : EventArgs
    {
        public MidiNoteEventArgs(int iNote, int iChannel, int iVelocity, bool bIsOn)
        {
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

    public class MidiCCEventArgs : EventArgs
    {
        public MidiCCEventArgs(int iCC, int iChannel, int iValue)
        {
            CC = iCC;
            Channel = iChannel;
            Value = iValue;
        }
        public int CC { get; set; }
        public int Channel { get; set; }
        public int Value { get; set; }
    }

    public class MidiProgChgEventArgs : EventArgs
    {
        public MidiProgChgEventArgs(int iChannel, int iProgram)
        {
            Channel = iChannel;
            Program = iProgram;
        }
        public int Channel { get; set; }
        public int Program { get; set; }
    }

    public class MidiOtherEventArgs : EventArgs
    {
        public MidiOtherEventArgs(int iCommand, int iChannel, int iWholeShortMessage)
        {
            Command = iCommand;
            Channel = iChannel;
            ShortMessage = iWholeShortMessage;
        }
        public int Command { get; set; }
        public int Channel { get; set; }
        public int ShortMessage { get; set; }
    }



    public class MidiInInterface
    {
        MidiTools.MidiCallback thisCallback;

        public MidiTools.MidiInCaps micCaps { get; set; }  // device capabilities
        public int iDeviceNum { get; set; }                     // current device number

        public int iHandle { get; set; } = -1;                     // midi handle for this device
        public string sName
        {
            get { return micCaps.szPname; }
        }

        public event EventHandler<MidiNoteEventArgs> MidiNoteEvent;
        public event EventHandler<MidiProgChgEventArgs> MidiProgChgEvent;
        public event EventHandler<MidiCCEventArgs> MidiCCEvent;
        public event EventHandler<MidiOtherEventArgs> MidiOtherEvent;

        private int openWithCallback()
        {
            int handle = -1;
            if (iHandle != -1)
            {
                MidiTools.midiInStop(iHandle);
                MidiTools.midiInClose(iHandle);
                iHandle = -1;
            }
            thisCallback = new MidiTools.MidiCallback(midiInCallback);
            int ires = MidiTools.midiInOpen(ref handle, iDeviceNum, thisCallback, UIntPtr.Zero, MidiTools.CALLBACK_FUNCTION);
            if (ires == 0)            // ok
            {
                iHandle = handle;
            }
            return ires;
        }

        public void midiInCallback(System.IntPtr handle, uint msg, uint instance, uint param1, uint param2)
        {
            if (msg == MidiTools.MIM_DATA)
            {
                int command = (int)param1 & 0xff;
                if (command >= 0x80 && command <= 0x9f)
                {
                    int channel = command & 0xF;
                    int notenum = ((int)param1 & 0xff00) >> 8;
                    int velocity = ((int)param1 & 0xff0000) >> 16;
                    MidiNoteEvent?.Invoke(this, new MidiNoteEventArgs(notenum, channel, velocity, (command >= 0x90)));
                    return;
                }
                if (command >= 0xc0 && command <= 0xcf)
                {
                    int channel = command & 0xF;
                    int proggram = ((int)param1 & 0xff00) >> 8;
                    MidiProgChgEvent?.Invoke(this, new MidiProgChgEventArgs(channel, proggram));
                    return;
                }
                if (command >= 0xB0 && command <= 0xBF)
                {
                    int channel = command & 0xF;
                    int iCCnum = ((int)param1 & 0xff00) >> 8;
                    int iCCvalue = ((int)param1 & 0xff0000) >> 16;
                    MidiCCEvent?.Invoke(this, new MidiCCEventArgs(iCCnum, channel, iCCvalue));
                    return;
                }
                if (command < 0xF0)
                {
                    // other... pitch bend, after touch, and maybe something else
                    int channel = command & 0xF;
                    MidiOtherEvent?.Invoke(this, new MidiOtherEventArgs(command, channel, (int)param1));
                    return;
                }

            }
        }

        public int StartOrStopIfSubscribedOrNot()         // call after changing
        {
            bool bListenRequired = false;
            if (MidiNoteEvent?.GetInvocationList() != null) bListenRequired = true;
            if (MidiCCEvent?.GetInvocationList() != null) bListenRequired = true;
            if (MidiProgChgEvent?.GetInvocationList() != null) bListenRequired = true;

            if (bListenRequired)
                return Start();
            return Stop();
        }

        public int Start()  // don't call this directly, StartOrStopIfSubscribedOrNot() instead
        {
            int ires = -1;
            if (iHandle != -1) return 0;      // don't shut down then restart
            if (iHandle == -1)
                ires = openWithCallback();
            if (iHandle != -1)
                ires = MidiTools.midiInStart(iHandle);
            return ires;
        }
        public int Stop()  // don't call this directly, StartOrStopIfSubscribedOrNot() instead
        {
            int ires = -1;
            if (iHandle == -1) return 0;      // don't stop if not running
            if (iHandle != -1)
                ires = MidiTools.midiInStop(iHandle);
            if (ires == 0)
            {
                ires = MidiTools.midiInClose(iHandle);
            }
            if (ires == 0)            // ok
            {
                iHandle = -1;
            }
            return ires;
        }
    }

}
