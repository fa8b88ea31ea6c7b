/*
 * Reads a winmm joystick on a 20 ms timer and turns its X, Y and rudder axes into values from 0 to
 * 1, raised as motion frames. The constructor builds the three moves, maps the display number to a
 * zero-based winmm id, and starts polling at once. Disconnect disposes the timer. Each successful
 * read advances a shared frame counter and fills one MotionState.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace BriroFen
{
    public class ControllerJoy : Controller
    {
        public ControllerJoy(int iNum = 1)
        {
            mMoves = new Controller.Move[]
            {
                new Controller.Move() { mMotion = Controller.Motions.mLeftRight,  sDesc = "Move Left/Right",  sImagePath = "/images/joy-LR.png" ,  sHint = "Hint:  Disengage spring for better responsiveness" },
                new Controller.Move() { mMotion = Controller.Motions.mUpDown,     sDesc = "Move Fore/Back",   sImagePath="/images/joy-NF.png" ,  sHint = "Hint:  Disengage spring for better responsiveness" },
                new Controller.Move() { mMotion = Controller.Motions.mTwistLeftRight, sDesc = "Twist Left/Right",sImagePath="/images/joy-twistLR.png",  sHint = "'3D' joystick with twist needed"},
            };
            sName = "Joystick " + iNum.ToString();
            sImagePath = @"/images/joystick.png";
            tType = ControlType.tJoy;
            // Display number 1 becomes winmm id 0, so "Joystick 1" reads device 0.
            iJoyId = iNum - 1;
            // Timer callbacks run on thread-pool threads and can overlap, so Poll advances the
            // counter with Interlocked.
            tPoll = new Timer(Poll, null, iPollMs, iPollMs);
        }

        /// <summary>
        /// winmm's number of the stick, apart from the display number.
        /// </summary>
        public int iJoyId { get; set; }

        private const int iPollMs = 20;
        private readonly Timer tPoll;
        private long lPolls;

        public override void Disconnect()
        {
            tPoll.Dispose();
        }

        /// <summary>
        /// True when winmm reads a stick at this number.
        /// </summary>
        public static bool IsConnected(int iJoyId)
        {
            return ReadStick(iJoyId, out JoyInfoEx ji);
        }

        private static bool ReadStick(int iJoyId, out JoyInfoEx ji)
        {
            // dwSize must hold the struct's size, and JOY_RETURNALL asks winmm to fill every
            // field.
            ji = new JoyInfoEx { dwSize = (uint)Marshal.SizeOf(typeof(JoyInfoEx)), dwFlags = JOY_RETURNALL };
            // joyGetPosEx returns 0 on success, and any other code counts as no stick.
            return joyGetPosEx((uint)iJoyId, ref ji) == 0;
        }

        /// <summary>
        /// Axes run 0..65535; Y is 0 pushed forward, so forward gives an up/down value of 1. A
        /// stick is always a hand.
        /// </summary>
        private void Poll(object oState)
        {
            // A failed read skips the frame without raising an event or advancing the counter.
            if (!ReadStick(iJoyId, out JoyInfoEx ji))
                return;
            // 1000 / 20 gives a frame rate of 50.
            MotionState ms = new MotionState { fFrameRate = 1000f / iPollMs, bHand = true, lFrame = Interlocked.Increment(ref lPolls) };
            ms.fValue[(int)Motions.mLeftRight] = ji.dwXpos / 65535f;
            // Y of 0 gives 1, 65535 gives 0, and the centre of 32767 gives about 0.5.
            ms.fValue[(int)Motions.mUpDown] = 1f - ji.dwYpos / 65535f;
            ms.fValue[(int)Motions.mTwistLeftRight] = ji.dwRpos / 65535f;
            RaiseMotion(ms);
        }

        private const uint JOY_RETURNALL = 0xFF;

        [StructLayout(LayoutKind.Sequential)]
        private struct JoyInfoEx
        {
            /// <summary>
            /// With sequential layout, field order must match the native struct that winmm fills.
            /// </summary>
            public uint dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }

        [DllImport("winmm.dll")]
        public static extern int joyGetNumDevs();

        [DllImport("winmm.dll")]
        private static extern int joyGetPosEx(uint uJoyID, ref JoyInfoEx pji);
    }
}
