using System;
using System.Threading;

namespace BriroFen
{
    /// <summary>
    /// A motion controller: the moves it offers and the events that carry its motion. Events are
    /// raised on the thread that created the controller, so their handlers may touch the UI; with
    /// no synchronization context there they are raised at once on the device's thread.
    /// </summary>
    public abstract class Controller
    {
        public enum ControlType { tLeap, tJoy }

        /// <summary>
        /// Each motion's number is its place in MotionState.fValue.
        /// </summary>
        public enum Motions { mLeftRight, mUpDown, mForwardBack, mTwistLeftRight, mSpeed }

        public class Move
        {
            public Motions mMotion { get; set; }
            public string sDesc { get; set; }
            public string sImagePath { get; set; }
            public string sHint { get; set; }
        }

        /// <summary>
        /// A box in mm: fMin and fMax hold x, y and z.
        /// </summary>
        public class MotionRange
        {
            public float[] fMin { get; } = new float[3];
            public float[] fMax { get; } = new float[3];

            public MotionRange(float fMinX, float fMaxX, float fMinY, float fMaxY, float fMinZ, float fMaxZ)
            {
                fMin[0] = fMinX; fMax[0] = fMaxX;
                fMin[1] = fMinY; fMax[1] = fMaxY;
                fMin[2] = fMinZ; fMax[2] = fMaxZ;
            }

            public MotionRange(MotionRange mrFrom)
            {
                CopyFrom(mrFrom);
            }

            public void CopyFrom(MotionRange mrFrom)
            {
                Array.Copy(mrFrom.fMin, fMin, 3);
                Array.Copy(mrFrom.fMax, fMax, 3);
            }
        }

        /// <summary>
        /// One frame. For the raw event fValue[0..2] is the tracked position in mm; for the motion
        /// event each motion's value lies in 0..1.
        /// </summary>
        public class MotionState
        {
            public float fFrameRate;
            public float[] fValue = new float[Enum.GetValues(typeof(Motions)).Length];
            public bool bHand;
            public bool bOtherHand;
            public long lFrame;
        }

        public class MotionEventArgs : EventArgs
        {
            public MotionEventArgs(MotionState ms)
            {
                msState = ms;
            }

            public MotionState msState { get; }
        }

        public Move[] mMoves { get; set; }
        public string sName { get; set; }
        public string sImagePath { get; set; }
        public ControlType tType { get; set; }

        public event EventHandler<MotionEventArgs> RawMotionEvent;
        public event EventHandler<MotionEventArgs> MotionEvent;

        private readonly SynchronizationContext scCreator = SynchronizationContext.Current;

        /// <summary>
        /// Lets go of the device; called for every controller on quit.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        protected void RaiseRawMotion(MotionState ms)
        {
            Raise(() => RawMotionEvent?.Invoke(this, new MotionEventArgs(ms)));
        }

        protected void RaiseMotion(MotionState ms)
        {
            Raise(() => MotionEvent?.Invoke(this, new MotionEventArgs(ms)));
        }

        private void Raise(Action aRaise)
        {
            if (scCreator == null)
                aRaise();
            else
                scCreator.Post(o => aRaise(), null);
        }
    }
}
