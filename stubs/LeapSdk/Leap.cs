// Stand-in for the Leap Motion SDK's C# assembly: the types and members ControllerLeap calls,
// under the SDK's own names, so the real assembly can take its place on Windows. There is no
// device behind it: a Controller makes no frames by itself; DeliverFrame hands one to every
// connected Controller, as the service would.
using System;
using System.Collections.Generic;

namespace Leap
{
    public struct Vector
    {
        public float x;
        public float y;
        public float z;

        public Vector(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        /// <summary>
        /// Radians between the negative y axis and the vector's projection on the x-y plane;
        /// positive toward +x.
        /// </summary>
        public float Roll
        {
            get { return (float)Math.Atan2(x, -y); }
        }
    }

    public class Finger
    {
        public enum FingerType { TYPE_THUMB = 0, TYPE_INDEX = 1, TYPE_MIDDLE = 2, TYPE_RING = 3, TYPE_PINKY = 4 }

        public FingerType Type { get; set; }
        public Vector TipPosition { get; set; }
    }

    public class Hand
    {
        public bool IsLeft { get; set; }
        public Vector PalmPosition { get; set; }
        public Vector PalmVelocity { get; set; }
        public Vector PalmNormal { get; set; } = new Vector(0, -1, 0);
        public List<Finger> Fingers { get; set; } = new List<Finger>();
    }

    public class Frame
    {
        public long Id { get; set; }
        public float CurrentFramesPerSecond { get; set; }
        public List<Hand> Hands { get; set; } = new List<Hand>();
    }

    public class FrameEventArgs : EventArgs
    {
        public FrameEventArgs(Frame frame)
        {
            this.frame = frame;
        }

        public Frame frame;
    }

    public class Controller
    {
        private static readonly List<Controller> lConnected = new List<Controller>();

        public event EventHandler<FrameEventArgs> FrameReady;

        public Controller()
        {
            lock (lConnected)
                lConnected.Add(this);
        }

        public void StopConnection()
        {
            lock (lConnected)
                lConnected.Remove(this);
        }

        public static void DeliverFrame(Frame frame)
        {
            Controller[] cTo;
            lock (lConnected)
                cTo = lConnected.ToArray();
            foreach (Controller c in cTo)
                c.FrameReady?.Invoke(c, new FrameEventArgs(frame));
        }
    }
}
