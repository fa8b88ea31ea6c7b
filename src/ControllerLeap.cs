using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BriroFen.Properties;

namespace BriroFen
{
    /// <summary>
    /// The Leap Motion sensor. Each frame's tracked point, the average of the palm and the finger
    /// tips weighted by iTracking, is scaled over the current working space into motion values.
    /// </summary>
    public class ControllerLeap : Controller
    {
        /// <summary>
        /// What the sensor sees, in mm; z grows toward the player, so its minimum is the far end.
        /// </summary>
        public MotionRange mrFullRange { get; } = new MotionRange(-250, 250, 0, 500, -200, 200);
        public MotionRange mrDefaultRange { get; } = new MotionRange(-150, 150, 100, 400, -100, 100);
        public MotionRange[] mrWorkingSpace { get; } = new MotionRange[3];
        public int iCurrentWorkingSpace { get; set; }
        /// <summary>
        /// A copy of the current working space, which the motion values are scaled over.
        /// </summary>
        public MotionRange mrCurrentRange { get; }
        /// <summary>
        /// Weights 0..5 of the palm, thumb, pointer, middle, fourth and pinky.
        /// </summary>
        public int[] iTracking { get; } = new int[6];
        /// <summary>
        /// How many frames the palm speed is averaged over.
        /// </summary>
        public int iSpeedSmoother { get; set; }
        /// <summary>
        /// The palm speed, in mm/s, that gives a speed value of 1.
        /// </summary>
        public int iMaxSpeed { get; set; }

        private readonly Leap.Controller lcDevice = new Leap.Controller();
        private readonly Queue<float> qSpeeds = new Queue<float>();

        /// <summary>
        /// Starts from what LeapCal saves: the three working spaces as 18 numbers, or where they
        /// are not there, each space from the first space's own settings.
        /// </summary>
        public ControllerLeap()
        {
            mMoves = new Controller.Move[]
            {
                new Controller.Move() { mMotion = Controller.Motions.mLeftRight, sDesc = "Move Left/Right" },
                new Controller.Move() { mMotion = Controller.Motions.mUpDown, sDesc = "Move Up/Down" },
                new Controller.Move() { mMotion = Controller.Motions.mForwardBack, sDesc = "Move Fore/Back" },
                new Controller.Move() { mMotion = Controller.Motions.mTwistLeftRight, sDesc = "Twist Left/Right" },
                new Controller.Move() { mMotion = Controller.Motions.mSpeed, sDesc = "Speed" },
            };
            sName = "Leap Motion";
            sImagePath = @"/images/leap.png";
            tType = ControlType.tLeap;

            Settings s = Settings.Default;
            float[] fSpaces = (s.ThreeWorkingSpaces ?? "").Split('|')
                .Select(sNum => float.TryParse(sNum, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN)
                .ToArray();
            for (int i = 0; i < 3; i++)
            {
                if (fSpaces.Length == 18 && !fSpaces.Any(float.IsNaN))
                    mrWorkingSpace[i] = new MotionRange(fSpaces[i * 6], fSpaces[i * 6 + 1], fSpaces[i * 6 + 2], fSpaces[i * 6 + 3], fSpaces[i * 6 + 4], fSpaces[i * 6 + 5]);
                else
                    mrWorkingSpace[i] = new MotionRange(s.rLeapMinX, s.rLeapMaxX, s.rLeapMinY, s.rLeapMaxY, s.rLeapMinZ, s.rLeapMaxZ);
            }
            iCurrentWorkingSpace = Math.Min(Math.Max(s.CurrentWorkingSpace, 0), 2);
            mrCurrentRange = new MotionRange(mrWorkingSpace[iCurrentWorkingSpace]);

            iTracking[0] = s.iLeapTrackPalm;
            iTracking[1] = s.iLeapTrackThumb;
            iTracking[2] = s.iLeapTrackPointer;
            iTracking[3] = s.iLeapTrackMiddle;
            iTracking[4] = s.iLeapTrackFourth;
            iTracking[5] = s.iLeapTrackPinky;
            iSpeedSmoother = s.iSpeedSmoother;
            iMaxSpeed = s.iMaxSpeed;

            lcDevice.FrameReady += lcDevice_FrameReady;
        }

        public override void Disconnect()
        {
            lcDevice.FrameReady -= lcDevice_FrameReady;
            lcDevice.StopConnection();
        }

        private void lcDevice_FrameReady(object sender, Leap.FrameEventArgs e)
        {
            Leap.Frame f = e.frame;
            MotionState ms = new MotionState { fFrameRate = f.CurrentFramesPerSecond, lFrame = f.Id };
            if (f.Hands.Count == 0)
            {
                // handless: rules decide whether to hold or rest
                qSpeeds.Clear();
                RaiseMotion(ms);
                return;
            }

            Leap.Hand h = f.Hands[0];
            ms.bHand = true;
            ms.bOtherHand = h.IsLeft;

            // tracked point: palm and finger tips weighted; with no weight at all, the palm
            float fWeight = iTracking[0];
            float fX = h.PalmPosition.x * fWeight, fY = h.PalmPosition.y * fWeight, fZ = h.PalmPosition.z * fWeight;
            foreach (Leap.Finger fi in h.Fingers)
            {
                int iWeight = iTracking[1 + (int)fi.Type];
                fX += fi.TipPosition.x * iWeight;
                fY += fi.TipPosition.y * iWeight;
                fZ += fi.TipPosition.z * iWeight;
                fWeight += iWeight;
            }
            if (fWeight > 0)
            {
                fX /= fWeight;
                fY /= fWeight;
                fZ /= fWeight;
            }
            else
            {
                fX = h.PalmPosition.x;
                fY = h.PalmPosition.y;
                fZ = h.PalmPosition.z;
            }

            MotionState msRaw = new MotionState { fFrameRate = ms.fFrameRate, lFrame = ms.lFrame, bHand = true, bOtherHand = ms.bOtherHand };
            msRaw.fValue[0] = fX;
            msRaw.fValue[1] = fY;
            msRaw.fValue[2] = fZ;
            RaiseRawMotion(msRaw);

            // left 0 right 1, down 0 up 1, near 0 far 1
            ms.fValue[(int)Motions.mLeftRight] = Scale(fX, mrCurrentRange.fMin[0], mrCurrentRange.fMax[0]);
            ms.fValue[(int)Motions.mUpDown] = Scale(fY, mrCurrentRange.fMin[1], mrCurrentRange.fMax[1]);
            ms.fValue[(int)Motions.mForwardBack] = Scale(fZ, mrCurrentRange.fMax[2], mrCurrentRange.fMin[2]);
            // palm roll -90..90 degrees
            ms.fValue[(int)Motions.mTwistLeftRight] = Scale(h.PalmNormal.Roll, (float)(-Math.PI / 2), (float)(Math.PI / 2));

            qSpeeds.Enqueue(h.PalmVelocity.Magnitude);
            while (qSpeeds.Count > Math.Max(iSpeedSmoother, 1))
                qSpeeds.Dequeue();
            ms.fValue[(int)Motions.mSpeed] = Scale(qSpeeds.Average(), 0, Math.Max(iMaxSpeed, 1));

            RaiseMotion(ms);
        }

        /// <summary>
        /// Where f lies from fFrom (0) to fTo (1), clamped to 0..1.
        /// </summary>
        private static float Scale(float f, float fFrom, float fTo)
        {
            if (fTo == fFrom)
                return 0;
            return Math.Min(Math.Max((f - fFrom) / (fTo - fFrom), 0f), 1f);
        }
    }
}
