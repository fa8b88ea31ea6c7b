/*
 * Drives ControllerLeap with hand frames pushed through Leap.Controller.DeliverFrame, then checks
 * the raw point it reports and the motion values it derives. Each axis is scaled to 0..1 over the
 * current working space and clamped. Twist comes from the palm normal, speed is averaged over
 * recent frames against a maximum, and hand presence is flagged. Two tests first write working
 * spaces, finger weights and speed settings to Settings.Default, and Dispose reloads it so one
 * test's values never reach the next. ControllerJoyTests checks the joystick in the same way, with
 * axes set through the winmm.dll the tests load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BriroFen.Properties;
using Xunit;

namespace BriroFen.Tests
{
    /// <summary>
    /// ControllerLeap fed frames through the Leap SDK stand-in; the settings it reads are put back
    /// after each test.
    /// </summary>
    public class ControllerLeapTests : IDisposable
    {
        /// <summary>
        /// Every state each event handed over, in arrival order; the asserts read the last one or
        /// the only one.
        /// </summary>
        private readonly List<Controller.MotionState> lRaw = new List<Controller.MotionState>();
        private readonly List<Controller.MotionState> lMotion = new List<Controller.MotionState>();
        private ControllerLeap cl;

        /// <summary>
        /// Call this after the test has written its Settings values, since a new ControllerLeap
        /// takes them in; it also sets cl so Dispose can disconnect it.
        /// </summary>
        private ControllerLeap NewLeap()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            cl = new ControllerLeap();
            cl.RawMotionEvent += (s, e) => lRaw.Add(e.msState);
            cl.MotionEvent += (s, e) => lMotion.Add(e.msState);
            return cl;
        }

        public void Dispose()
        {
            // cl is still null when a test failed before NewLeap; Reload drops whatever the test
            // wrote to Settings.Default without saving.
            cl?.Disconnect();
            Settings.Default.Reload();
        }

        private static Leap.Hand HandAt(float fX, float fY, float fZ)
        {
            return new Leap.Hand { PalmPosition = new Leap.Vector(fX, fY, fZ) };
        }

        private float Value(Controller.Motions m)
        {
            return lMotion.Last().fValue[(int)m];
        }

        [Fact]
        public void HandGivesMotionValuesOverTheWorkingSpaceWithFingerWeights()
        {
            NewLeap();
            cl.iTracking[0] = 1;
            cl.iTracking[2] = 1;
            Leap.Hand h = HandAt(0, 250, 0);
            // Weights of 1 on slot 0 and slot 2 make the raw point the even mean of the palm
            // (0,250,0) and the index tip (100,250,-100), that is (50,250,-50); the pinky tip at
            // x=-900 must carry no weight, or x would land far below 50.
            h.Fingers.Add(new Leap.Finger { Type = Leap.Finger.FingerType.TYPE_INDEX, TipPosition = new Leap.Vector(100, 250, -100) });
            h.Fingers.Add(new Leap.Finger { Type = Leap.Finger.FingerType.TYPE_PINKY, TipPosition = new Leap.Vector(-900, 0, 0) });
            h.PalmNormal = new Leap.Vector(1, 0, 0);
            Leap.Controller.DeliverFrame(new Leap.Frame { Id = 7, CurrentFramesPerSecond = 60, Hands = { h } });

            Assert.Equal(new[] { 50f, 250f, -50f }, lRaw.Single().fValue.Take(3));
            Assert.Equal(60f, lRaw.Single().fFrameRate);
            // default space: x -150..150, y 100..400, z 100 (near) .. -100 (far)
            Assert.Equal(200f / 300f, Value(Controller.Motions.mLeftRight), 4);
            Assert.Equal(0.5f, Value(Controller.Motions.mUpDown), 4);
            Assert.Equal(0.75f, Value(Controller.Motions.mForwardBack), 4);
            Assert.Equal(1f, Value(Controller.Motions.mTwistLeftRight), 4);
            Assert.True(lMotion.Last().bHand);
            Assert.Equal(7, lMotion.Last().lFrame);
        }

        [Fact]
        public void HandOutsideTheSpaceIsClampedAndTheLeftHandIsTheOther()
        {
            NewLeap();
            // Every coordinate lies past its bound: x -400 is below -150 and gives 0, y 900 is
            // above 400 and gives 1, z 300 is nearer than 100 and gives 0; a left hand sets
            // bOtherHand.
            Leap.Hand h = HandAt(-400, 900, 300);
            h.IsLeft = true;
            Leap.Controller.DeliverFrame(new Leap.Frame { Hands = { h } });
            Assert.Equal(0f, Value(Controller.Motions.mLeftRight));
            Assert.Equal(1f, Value(Controller.Motions.mUpDown));
            Assert.Equal(0f, Value(Controller.Motions.mForwardBack));
            Assert.True(lMotion.Last().bOtherHand);
        }

        [Fact]
        public void FrameWithoutHandsIsMarkedHandless()
        {
            NewLeap();
            // A frame with no hands still raises MotionEvent, with bHand false, but raises no
            // RawMotionEvent.
            Leap.Controller.DeliverFrame(new Leap.Frame { Id = 3 });
            Assert.False(lMotion.Single().bHand);
            Assert.Empty(lRaw);
        }

        [Fact]
        public void SpeedIsAveragedOverTheSmoothingFramesAgainstTheMaximum()
        {
            NewLeap();
            cl.iSpeedSmoother = 2;
            cl.iMaxSpeed = 1000;
            // With two smoothing frames and a maximum of 1000: 400 alone gives 0.4, the mean of
            // 400 and 800 gives 0.6, that of 800 and 1200 gives 1.0, and that of 1200 and 3000 is
            // 2.1, held at 1.
            foreach (float fSpeed in new[] { 400f, 800f, 1200f, 3000f })
            {
                Leap.Hand h = HandAt(0, 250, 0);
                h.PalmVelocity = new Leap.Vector(0, fSpeed, 0);
                Leap.Controller.DeliverFrame(new Leap.Frame { Hands = { h } });
            }
            Assert.Equal(new[] { 0.4f, 0.6f, 1f, 1f }, lMotion.Select(ms => (float)Math.Round(ms.fValue[(int)Controller.Motions.mSpeed], 4)));
        }

        [Fact]
        public void NewLeapStartsWithWhatCalibrationSaved()
        {
            // as LeapCal.Done_Click writes them
            float[] fSpaces = Enumerable.Range(1, 18).Select(i => i * 10.5f).ToArray();
            // Six numbers per space, as min then max for x, y and z, so space 0 takes numbers 1, 3
            // and 5 as minima (10.5, 31.5, 52.5) and space 2 takes numbers 14, 16 and 18 as maxima
            // (147, 168, 189).
            Settings.Default.ThreeWorkingSpaces = string.Join("|", fSpaces.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            Settings.Default.CurrentWorkingSpace = 2;
            Settings.Default.iLeapTrackThumb = 3;
            Settings.Default.iLeapTrackPinky = 4;
            Settings.Default.iSpeedSmoother = 12;
            Settings.Default.iMaxSpeed = 2500;
            NewLeap();

            Assert.Equal(new[] { 10.5f, 31.5f, 52.5f }, cl.mrWorkingSpace[0].fMin);
            Assert.Equal(new[] { 147f, 168f, 189f }, cl.mrWorkingSpace[2].fMax);
            Assert.Equal(2, cl.iCurrentWorkingSpace);
            Assert.Equal(cl.mrWorkingSpace[2].fMin, cl.mrCurrentRange.fMin);
            // The current range holds the values of space 2 in a separate object, so changing it
            // leaves the saved space as it was.
            Assert.NotSame(cl.mrWorkingSpace[2], cl.mrCurrentRange);
            // The thumb and pinky weights land in slots 1 and 5.
            Assert.Equal(new[] { 5, 3, 0, 0, 0, 4 }, cl.iTracking);
            Assert.Equal((12, 2500), (cl.iSpeedSmoother, cl.iMaxSpeed));
        }

        [Fact]
        public void SpacesThatAreNotEighteenNumbersStartFromTheFirstSpaceSettings()
        {
            // Three numbers are not the eighteen needed, so all three spaces are built from the
            // single-space rLeap settings: the two set here plus the other defaults the asserts
            // expect.
            Settings.Default.ThreeWorkingSpaces = "1|2|3";
            Settings.Default.rLeapMinX = -80;
            Settings.Default.rLeapMaxZ = 60;
            NewLeap();
            foreach (Controller.MotionRange mr in cl.mrWorkingSpace)
            {
                Assert.Equal(new[] { -80f, 100f, -100f }, mr.fMin);
                Assert.Equal(new[] { 150f, 400f, 60f }, mr.fMax);
            }
        }
    }

    /// <summary>
    /// Sharing the winmm collection keeps xUnit from running these tests in parallel with
    /// MidiLoopbackTests, which use the same DLL.
    /// </summary>
    [Collection("winmm")]
    public class ControllerJoyTests
    {
        /// <summary>
        /// Exported by the winmm.dll these tests load; it sets the x, y and r positions the
        /// joystick reports.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern void stubJoySetPos(uint x, uint y, uint r);

        [Fact]
        public void StickAxesBecomeMotionValues()
        {
            Assert.True(ControllerJoy.IsConnected(0));
            Assert.False(ControllerJoy.IsConnected(1));
            // A full-right x, a y at 0 (that end maps to 1) and an r of 16384, about a quarter of
            // 65535, give 1, 1 and 0.25.
            stubJoySetPos(65535, 0, 16384);
            SynchronizationContext.SetSynchronizationContext(null);
            var cj = new ControllerJoy(1);
            var mreSeen = new ManualResetEventSlim();
            Controller.MotionState msSeen = null;
            cj.MotionEvent += (s, e) => { msSeen = e.msState; mreSeen.Set(); };
            try
            {
                // Events come asynchronously, so the test waits up to five seconds for the first
                // MotionEvent.
                Assert.True(mreSeen.Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                cj.Disconnect();
                // Centring the axes again keeps this moved stick out of the other tests in the
                // collection.
                stubJoySetPos(32767, 32767, 32767);
            }
            Assert.True(msSeen.bHand);
            Assert.Equal(1f, msSeen.fValue[(int)Controller.Motions.mLeftRight]);
            Assert.Equal(1f, msSeen.fValue[(int)Controller.Motions.mUpDown]);
            Assert.Equal(0.25f, msSeen.fValue[(int)Controller.Motions.mTwistLeftRight], 3);
        }
    }
}
