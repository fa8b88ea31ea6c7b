/*
 * Joins MidiOutInterface and MidiInInterface on device 0, where the loaded winmm.dll loops output
 * back to input. Each test sends one kind of message and checks it comes back as the matching
 * event with the same channel and data. The asserts read lEvents straight after each send, so they
 * rely on the loopback raising events before the send returns. The theories check how MidiNoteName
 * and RuleArticulation read text, with note numbers where C-2 is 0 and C3 is 60.
 */
using System;
using System.Collections.Generic;
using BriroFen.rules;
using Xunit;

namespace BriroFen.Tests
{
    /// <summary>
    /// Output and input joined as MainWindow joins them, over the winmm stand-in's loopback cable.
    /// </summary>
    [Collection("winmm")]
    public class MidiLoopbackTests : IDisposable
    {
        /// <summary>
        /// A handle of -1 marks a device not open; it stays -1 when Open fails, and outCC works
        /// here without an explicit Open.
        /// </summary>
        private readonly MidiOutInterface moOut = new MidiOutInterface { iDeviceNum = 0, iHandle = -1 };
        private readonly MidiInInterface miIn = new MidiInInterface { iDeviceNum = 0, iHandle = -1 };
        private readonly List<EventArgs> lEvents = new List<EventArgs>();

        public MidiLoopbackTests()
        {
            // Handlers are attached before the input is started, and starting must report 0 for
            // every test to begin with a listening input.
            Subscribe(miIn, lEvents);
            Assert.Equal(0, miIn.StartOrStopIfSubscribedOrNot());
        }

        public void Dispose()
        {
            moOut.Close();
            miIn.Stop();
        }

        private static void Subscribe(MidiInInterface mii, List<EventArgs> lInto)
        {
            mii.MidiNoteEvent += (s, e) => lInto.Add(e);
            mii.MidiCCEvent += (s, e) => lInto.Add(e);
            mii.MidiProgChgEvent += (s, e) => lInto.Add(e);
            mii.MidiOtherEvent += (s, e) => lInto.Add(e);
        }

        [Fact]
        public void ControlChangeComesBackOnItsChannel()
        {
            Assert.Equal(0, moOut.outCC(2, 7, 100, false));
            var e = Assert.IsType<MidiCCEventArgs>(Assert.Single(lEvents));
            Assert.Equal((7, 2, 100), (e.CC, e.Channel, e.Value));
        }

        [Fact]
        public void FourteenBitControlChangeIsSentAsTwoMessages()
        {
            // 1000 = 7 x 128 + 104: without the false flag, the high seven bits go out on CC 1 and
            // the low seven on CC 33 (1 + 32), high half first.
            moOut.outCC(0, 1, 1000);
            Assert.Equal(2, lEvents.Count);
            var eHigh = (MidiCCEventArgs)lEvents[0];
            var eLow = (MidiCCEventArgs)lEvents[1];
            Assert.Equal((1, 7), (eHigh.CC, eHigh.Value));
            Assert.Equal((33, 104), (eLow.CC, eLow.Value));
            // CC 32 is itself a low half, so it goes out alone, not paired with CC 64
            moOut.outCC(0, 32, 100);
            // Only the events after the first two are checked here.
            var e32 = (MidiCCEventArgs)Assert.Single(lEvents.GetRange(2, lEvents.Count - 2));
            Assert.Equal((32, 100), (e32.CC, e32.Value));
        }

        [Fact]
        public void NotesComeBackOnAndOff()
        {
            // The off note is sent with velocity 0 and IsOn false, and it comes back with IsOn
            // false.
            moOut.outNoteOnOrOff(9, 60, 90, true);
            moOut.outNoteOnOrOff(9, 60, 0, false);
            var eOn = (MidiNoteEventArgs)lEvents[0];
            var eOff = (MidiNoteEventArgs)lEvents[1];
            Assert.Equal((60, 9, 90, true), (eOn.Note, eOn.Channel, eOn.Velocity, eOn.IsOn));
            Assert.Equal((60, 9, false), (eOff.Note, eOff.Channel, eOff.IsOn));
        }

        [Fact]
        public void ProgramChangeComesBack()
        {
            moOut.outProgramChange(3, 42);
            var e = Assert.IsType<MidiProgChgEventArgs>(Assert.Single(lEvents));
            Assert.Equal((3, 42), (e.Channel, e.Program));
        }

        [Fact]
        public void PitchBendAndAftertouchComeBackAsOther()
        {
            moOut.outPitchBend(0, 8192);
            moOut.outAftertouch(1, 50);
            var eBend = (MidiOtherEventArgs)lEvents[0];
            var eTouch = (MidiOtherEventArgs)lEvents[1];
            // A centred bend of 8192 splits into LSB 0 and MSB 64 (0x40), packed after status 0xE0
            // as 0x4000E0; aftertouch 50 (0x32) on channel 1 packs after status 0xD1 as 0x32D1,
            // and Command is the status without its channel.
            Assert.Equal((0xE0, 0, 0x4000E0), (eBend.Command, eBend.Channel, eBend.ShortMessage));
            Assert.Equal((0xD0, 1, 0x32D1), (eTouch.Command, eTouch.Channel, eTouch.ShortMessage));
        }

        [Fact]
        public void StoppedInputHearsNothing()
        {
            // Once Stop returns 0, a later send adds nothing to the list.
            Assert.Equal(0, miIn.Stop());
            moOut.outCC(0, 7, 1, false);
            Assert.Empty(lEvents);
        }

        [Fact]
        public void MissingDeviceGivesAnErrorAndNoEvents()
        {
            var moMissing = new MidiOutInterface { iDeviceNum = 5, iHandle = -1 };
            // Device 5 is absent: Open reports nonzero and leaves iHandle at -1, and sending fails
            // with nonzero too.
            Assert.NotEqual(0, moMissing.Open());
            Assert.Equal(-1, moMissing.iHandle);
            Assert.NotEqual(0, moMissing.outCC(0, 7, 1, false));

            var miMissing = new MidiInInterface { iDeviceNum = 5, iHandle = -1 };
            var lMissing = new List<EventArgs>();
            Subscribe(miMissing, lMissing);
            // The missing input fails to start, so even a working output on device 0 reaches none
            // of its handlers.
            Assert.NotEqual(0, miMissing.StartOrStopIfSubscribedOrNot());
            moOut.outCC(0, 7, 1, false);
            Assert.Empty(lMissing);
        }
    }

    public class MidiNoteNameTests
    {
        /// <summary>
        /// Note numbers are (octave + 2) x 12 + pitch class: Bb3 is 5 x 12 + 10 = 70, Db 0 is 2 x
        /// 12 + 1 = 25, and G#8 would be 128, past 127, so -1; any letter case and a space before
        /// the octave are allowed, but H and a non-number octave are not.
        /// </summary>
        [Theory]
        [InlineData("C-2", 0)]
        [InlineData("G8", 127)]
        [InlineData("c#3", 61)]
        [InlineData("Bb3", 70)]
        [InlineData("Db 0", 25)]
        [InlineData("G#8", -1)]
        [InlineData("H3", -1)]
        [InlineData("C#x", -1)]
        [InlineData("", -1)]
        [InlineData(null, -1)]
        public void NamesGiveNoteNumbers(string sName, int iNote)
        {
            Assert.Equal(iNote, MidiNoteName.GetNoteNumber(sName));
        }

        /// <summary>
        /// Names come back with sharps (13 is C#-1), and as an empty string outside 0..127.
        /// </summary>
        [Theory]
        [InlineData(0, "C-2")]
        [InlineData(13, "C#-1")]
        [InlineData(60, "C3")]
        [InlineData(127, "G8")]
        [InlineData(128, "")]
        [InlineData(-1, "")]
        public void NumbersGiveNoteNames(int iNote, string sName)
        {
            Assert.Equal(sName, MidiNoteName.GetNoteName(iNote));
        }
    }

    public class RuleArticulationTests
    {
        /// <summary>
        /// A bare number or a CC prefix, in any case and with an optional space, names a
        /// controller; a note name gives its key number and marks a key switch; a controller past
        /// 127 gives -1.
        /// </summary>
        [Theory]
        [InlineData("64", 64, false)]
        [InlineData("cc7", 7, false)]
        [InlineData("CC 12", 12, false)]
        [InlineData("C3", 60, true)]
        [InlineData("CC200", -1, false)]
        public void CCOrKeyTextIsParsed(string sText, int iNum, bool bIsKS)
        {
            var ra = new RuleArticulation { sCCorKeyName = sText };
            Assert.Equal((iNum, bIsKS), (ra.iCCorKeyNum, ra.bIsKS));
        }

        [Fact]
        public void UnreadableKeyKeepsTheKindItHad()
        {
            // An unreadable value sets the number to -1 but leaves bIsKS as the earlier key name
            // set it.
            var ra = new RuleArticulation { sCCorKeyName = "D1" };
            ra.sCCorKeyName = "128";
            Assert.Equal((-1, true), (ra.iCCorKeyNum, ra.bIsKS));
        }

        /// <summary>
        /// Only plain numbers up to 127 are send values; anything else gives -1.
        /// </summary>
        [Theory]
        [InlineData("100", 100)]
        [InlineData("128", -1)]
        [InlineData("CC1", -1)]
        public void SendValueTextIsParsed(string sText, int iValue)
        {
            Assert.Equal(iValue, new RuleArticulation { sSendValueName = sText }.iSendValue);
        }
    }
}
