/*
 * Turns a controller's motion into MIDI for one rule. subscribeMotion hooks the controller's
 * MotionEvent. On each frame, HandleMotionEvent checks conditions and first-match, chooses hold,
 * rest or follow, and applies sticky pickup and smoothing. It then maps the motion through range,
 * invert, curve and send range. SendValue sends a control change, pitch bend or aftertouch, or for
 * "Notes" sets the shared velocity; SendArticulation then sends the articulation for the value's
 * zone. For "Notes", SubscribeNotes also listens to an input whose notes HandleMidiNoteEvent
 * relays and tracks. iMotionVelocity and msFirstMatchFrame are static and shared by every rule.
 * Call Cleanup before dropping a rule so its held notes are released.
 */
using Newtonsoft.Json;
using BriroFen.automation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Controls;

namespace BriroFen.rules
{
    /// <summary>
    /// One performance rule: a controller's move, through its conditions, rest, motion range,
    /// curve, send range and smoothing, into one kind of MIDI message. It follows the controller's
    /// motion event while subscribed.
    /// </summary>
    public class RuleSpec : INotifyPropertyChanged
    {
        /// <summary>
        /// The velocity that "Notes" rules give the notes they pass on; -1 when no such rule has
        /// moved, and the keys' own velocity is used.
        /// </summary>
        public static int iMotionVelocity { get; set; } = -1;

        /// <summary>
        /// The frame a first-match-only rule has taken, so the later ones in the frame stand down.
        /// </summary>
        private static Controller.MotionState msFirstMatchFrame;

        private string pvtRuleName = "";
        /// <summary>
        /// Setting the name only raises PropertyChanged; it does not touch subscriptions.
        /// </summary>
        public string sRuleName { get { return pvtRuleName; } set { pvtRuleName = value; NotifyPropertyChanged(); } }

        private Controller pvtController;
        /// <summary>
        /// A new controller keeps the same motion where it has it, else its first move, and takes
        /// over a live subscription and the conditions.
        /// </summary>
        public Controller cController
        {
            get { return pvtController; }
            set
            {
                // Assigning the same controller skips the rewiring but still raises
                // PropertyChanged.
                if (value != pvtController)
                {
                    // The handler moves from the old controller to the new one, so a subscribed
                    // rule never listens to both or to neither.
                    bool bWasSubscribed = bSubscribed;
                    if (bWasSubscribed)
                        pvtController.MotionEvent -= HandleMotionEvent;
                    pvtController = value;
                    // Keeps the move with the same mMotion if the new controller has one,
                    // otherwise takes its first move. Example: a rule on motion X keeps X when the
                    // new controller lists X second. value must be non-null and have at least one
                    // move, since mMoves is read without a check.
                    mMove = pvtController.mMoves.FirstOrDefault(m => pvtMove != null && m.mMotion == pvtMove.mMotion) ?? pvtController.mMoves[0];
                    // Conditions follow the rule's controller, so they read from the same frames.
                    foreach (RuleCondition rc in RuleConditionCollection)
                        rc.cController = pvtController;
                    if (bWasSubscribed)
                        pvtController.MotionEvent += HandleMotionEvent;
                }
                NotifyPropertyChanged();
            }
        }

        private Controller.Move pvtMove;
        public Controller.Move mMove { get { return pvtMove; } set { pvtMove = value; NotifyPropertyChanged(); } }

        private MidiOutInterface pvtMidiInterface;
        public MidiOutInterface miMidiInterface { get { return pvtMidiInterface; } set { pvtMidiInterface = value; NotifyPropertyChanged(); } }

        private int pvtMidiChannel = 1;
        /// <summary>
        /// 1-based; messages go out on channel - 1.
        /// </summary>
        public int iMidiChannel { get { return pvtMidiChannel; } set { pvtMidiChannel = value; NotifyPropertyChanged(); } }

        private string pvtMidiCCDesc = "";
        /// <summary>
        /// The "Send" text: "0".."127" or "CC n" is that controller, then "Pitch Bend" (-2),
        /// "Pitch Bend Up" (-3), "Aftertouch" (-4) and "Notes" (-5); anything else is -1 and sends
        /// nothing.
        /// </summary>
        public string sMidiCCDesc
        {
            get { return pvtMidiCCDesc; }
            set
            {
                // Null is stored as "", so the getter never returns null.
                pvtMidiCCDesc = value ?? "";
                NotifyPropertyChanged();
                // Case and surrounding spaces are ignored and an optional CC prefix is dropped: "
                // cc 7 " becomes "CC 7", then " 7", which TryParse reads as 7 because it allows
                // surrounding white space.
                string s = pvtMidiCCDesc.Trim().ToUpperInvariant();
                if (s.StartsWith("CC"))
                    s = s.Substring(2);
                int iCC;
                // Numbers outside 0..127 fall through to the name checks and end at -1, so "128"
                // sends nothing.
                if (int.TryParse(s, out iCC) && iCC >= 0 && iCC <= 127)
                    iMidiCCNum = iCC;
                else if (s == "PITCH BEND")
                    iMidiCCNum = -2;
                else if (s == "PITCH BEND UP")
                    iMidiCCNum = -3;
                else if (s == "AFTERTOUCH")
                    iMidiCCNum = -4;
                else if (s == "NOTES")
                    iMidiCCNum = -5;
                else
                    iMidiCCNum = -1;
                // Forgets the last sent value, so the next frame sends even if its whole number
                // equals one sent as another message type.
                iLastSent = -1;
                // A live rule that switches to or from "Notes" attaches or drops its note input at
                // once.
                if (bSubscribed)
                    SubscribeNotes(iMidiCCNum == -5);
            }
        }

        private int pvtMidiCCNum = -1;
        /// <summary>
        /// Only sMidiCCDesc sets it, so the number and the text always agree.
        /// </summary>
        public int iMidiCCNum { get { return pvtMidiCCNum; } private set { pvtMidiCCNum = value; NotifyPropertyChanged(); } }

        private Orientation pvtCCBar = Orientation.Horizontal;
        public Orientation oCCBar { get { return pvtCCBar; } set { pvtCCBar = value; NotifyPropertyChanged(); } }

        private double pvtMotionRangeMin = 0;
        public double dMotionRangeMin { get { return pvtMotionRangeMin; } set { pvtMotionRangeMin = value; NotifyPropertyChanged(); } }

        private double pvtMotionRangeMax = 1;
        public double dMotionRangeMax { get { return pvtMotionRangeMax; } set { pvtMotionRangeMax = value; NotifyPropertyChanged(); } }

        private bool pvtRangeInvert;
        public bool bRangeInvert { get { return pvtRangeInvert; } set { pvtRangeInvert = value; NotifyPropertyChanged(); } }

        private bool pvtRangeInvertOnOtherHand;
        public bool bRangeInvertOnOtherHand { get { return pvtRangeInvertOnOtherHand; } set { pvtRangeInvertOnOtherHand = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Starts on the first curve in Curves.lCurves.
        /// </summary>
        private Curve pvtRangeCurve = Curves.lCurves[0];
        public Curve cRangeCurve { get { return pvtRangeCurve; } set { pvtRangeCurve = value; NotifyPropertyChanged(); } }

        private double pvtCCRangeMin = 0;
        /// <summary>
        /// The send range, as shares of the message's full scale.
        /// </summary>
        public double dCCRangeMin { get { return pvtCCRangeMin; } set { pvtCCRangeMin = value; NotifyPropertyChanged(); } }

        private double pvtCCRangeMax = 1;
        /// <summary>
        /// The curve output is placed in this range and then clamped to 0..1, so any part of the
        /// range outside 0..1 is cut off.
        /// </summary>
        public double dCCRangeMax { get { return pvtCCRangeMax; } set { pvtCCRangeMax = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Smooth clamps the amount to 0..100, so out-of-range values act as the nearest bound.
        /// </summary>
        private int pvtSmoothing;
        /// <summary>
        /// 0 (none) to 100 (slowest).
        /// </summary>
        public int iSmoothing { get { return pvtSmoothing; } set { pvtSmoothing = value; NotifyPropertyChanged(); } }

        private bool pvtMute;
        public bool bMute { get { return pvtMute; } set { pvtMute = value; NotifyPropertyChanged(); } }

        private bool pvtSolo;
        public bool bSolo { get { return pvtSolo; } set { pvtSolo = value; NotifyPropertyChanged(); } }

        private bool pvtOnlySolos;
        /// <summary>
        /// Set when some rule is soloed; a rule that is not then counts as muted.
        /// </summary>
        public bool bOnlySolos { get { return pvtOnlySolos; } set { pvtOnlySolos = value; NotifyPropertyChanged(); } }

        private bool pvtGlobalMute;
        public bool bGlobalMute { get { return pvtGlobalMute; } set { pvtGlobalMute = value; NotifyPropertyChanged(); } }

        private bool pvtRestOnNoHands;
        public bool bRestOnNoHands { get { return pvtRestOnNoHands; } set { pvtRestOnNoHands = value; NotifyPropertyChanged(); } }

        private double pvtNoHandsMotionValue;
        /// <summary>
        /// The rest position, as a motion value 0..1.
        /// </summary>
        public double dNoHandsMotionValue { get { return pvtNoHandsMotionValue; } set { pvtNoHandsMotionValue = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Drives the glide toward dNoHandsMotionValue for every kind of rest, not only when no
        /// hand is seen.
        /// </summary>
        private int pvtNoHandsSmoothing;
        public int iNoHandsSmoothing { get { return pvtNoHandsSmoothing; } set { pvtNoHandsSmoothing = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// When false, an out-of-range hand is clamped to the range instead of resting.
        /// </summary>
        private bool pvtRestOnOutOfRange;
        public bool bRestOnOutOfRange { get { return pvtRestOnOutOfRange; } set { pvtRestOnOutOfRange = value; NotifyPropertyChanged(); } }

        private bool pvtRestOnRuleMuted;
        public bool bRestOnRuleMuted { get { return pvtRestOnRuleMuted; } set { pvtRestOnRuleMuted = value; NotifyPropertyChanged(); } }

        private bool pvtRestOnConditionsNotMet;
        public bool bRestOnConditionsNotMet { get { return pvtRestOnConditionsNotMet; } set { pvtRestOnConditionsNotMet = value; NotifyPropertyChanged(); } }

        private bool pvtStickyPickup;
        /// <summary>
        /// After a rest, the hand takes over only once it has crossed the resting value.
        /// </summary>
        public bool bStickyPickup { get { return pvtStickyPickup; } set { pvtStickyPickup = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Applies only while gliding from the rest back to the hand.
        /// </summary>
        private int pvtResumeSmoothing;
        public int iResumeSmoothing { get { return pvtResumeSmoothing; } set { pvtResumeSmoothing = value; NotifyPropertyChanged(); } }

        private bool pvt14Bit;
        /// <summary>
        /// Also forgets the last value, because the same whole number means a different level at
        /// 127 steps than at 16383.
        /// </summary>
        public bool b14Bit { get { return pvt14Bit; } set { pvt14Bit = value; iLastSent = -1; NotifyPropertyChanged(); } }

        private double pvtNoBendPercent;
        /// <summary>
        /// Pitch bends within this percentage of the centre are sent as the centre.
        /// </summary>
        public double dNoBendPercent { get { return pvtNoBendPercent; } set { pvtNoBendPercent = value; NotifyPropertyChanged(); } }

        private MidiInInterface pvtMidiInInterface;
        /// <summary>
        /// Where a "Notes" rule takes the notes it passes on.
        /// </summary>
        public MidiInInterface miMidiInInterface
        {
            get { return pvtMidiInInterface; }
            set
            {
                pvtMidiInInterface = value;
                // Only a live note subscription is moved; SubscribeNotes drops the old input
                // before attaching this one.
                if (miListening != null)
                    SubscribeNotes(true);
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// 1-based: incoming notes are matched against channel iMidiInChannel - 1.
        /// </summary>
        private int pvtMidiInChannel = 1;
        public int iMidiInChannel { get { return pvtMidiInChannel; } set { pvtMidiInChannel = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// bMotionNotesOff, bResendNotes and bNoteOffBeforeResend decide what happens to held notes
        /// when the motion velocity reaches or leaves 0.
        /// </summary>
        private bool pvtMotionNotesOff;
        public bool bMotionNotesOff { get { return pvtMotionNotesOff; } set { pvtMotionNotesOff = value; NotifyPropertyChanged(); } }

        private bool pvtResendNotes;
        public bool bResendNotes { get { return pvtResendNotes; } set { pvtResendNotes = value; NotifyPropertyChanged(); } }

        private bool pvtNoteOffBeforeResend;
        public bool bNoteOffBeforeResend { get { return pvtNoteOffBeforeResend; } set { pvtNoteOffBeforeResend = value; NotifyPropertyChanged(); } }

        private bool pvtFirstMatchOnly;
        public bool bFirstMatchOnly { get { return pvtFirstMatchOnly; } set { pvtFirstMatchOnly = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Order matters: SendArticulation picks by index, so entry 0 covers the lowest output
        /// values.
        /// </summary>
        public ObservableCollection<RuleArticulation> RuleArticulationCollection { get; } = new ObservableCollection<RuleArticulation>();
        public ObservableCollection<AutoMapping> AutoMappingCollection { get; } = new ObservableCollection<AutoMapping>();
        public ObservableCollection<RuleCondition> RuleConditionCollection { get; } = new ObservableCollection<RuleCondition>();

        public RuleSpec()
        {
            // Set through the property so iMidiCCNum is derived as 1; bSubscribed is still false
            // here, so no input is attached.
            sMidiCCDesc = "CC 1";
        }

        //
        // state while following the motion
        //
        private bool bSubscribed;
        /// <summary>
        /// The input whose notes are currently handled, or null. It is kept apart from
        /// pvtMidiInInterface so the handler is removed from the same input it was added to.
        /// </summary>
        private MidiInInterface miListening;
        /// <summary>
        /// NaN means no value yet; Smooth then jumps straight to its target.
        /// </summary>
        private double dMotion = double.NaN;   // after rest and resume smoothing
        private double dOut = double.NaN;      // share of the message's full scale, smoothed
        /// <summary>
        /// bResting is set while the rule glides to or sits at rest; bResuming is set while it
        /// glides back to the hand afterwards.
        /// </summary>
        private bool bResting;
        private bool bResuming;
        /// <summary>
        /// The hand's last value, NaN after a rest frame with no hand; used by the sticky-pickup
        /// crossing test.
        /// </summary>
        private double dLastHand = double.NaN;
        /// <summary>
        /// Rest frames do not update it, so the invert choice keeps the hand last seen.
        /// </summary>
        private bool bLastOtherHand;
        /// <summary>
        /// -1 matches no real value, so the first computed value always goes out.
        /// </summary>
        private int iLastSent = -1;
        /// <summary>
        /// -1 means no zone, so the first frame with articulations sends one.
        /// </summary>
        private int iArticulationZone = -1;
        /// <summary>
        /// Shared by the motion and note handlers; every use is inside lock(hsHeldNotes).
        /// </summary>
        private readonly HashSet<int> hsHeldNotes = new HashSet<int>();

        /// <summary>
        /// Joins the controller's motion and, for "Notes", the input's notes; once only.
        /// </summary>
        public void subscribeMotion()
        {
            // Prevents adding the handler twice; with no controller nothing happens and
            // bSubscribed stays false.
            if (bSubscribed || pvtController == null)
                return;
            pvtController.MotionEvent += HandleMotionEvent;
            bSubscribed = true;
            // Notes are listened to only while the rule sends "Notes" (-5).
            SubscribeNotes(iMidiCCNum == -5);
        }

        public void unsubscribeMotion()
        {
            // SubscribeNotes(false) runs even when not subscribed, so the input is always
            // released.
            if (bSubscribed)
                pvtController.MotionEvent -= HandleMotionEvent;
            bSubscribed = false;
            SubscribeNotes(false);
        }

        /// <summary>
        /// Leaves the motion and the input, and turns off the notes this rule holds.
        /// </summary>
        public void Cleanup()
        {
            unsubscribeMotion();
            // Every held note gets a note-off before the set is cleared, so none is left sounding;
            // the lock stops a note event from changing the set meanwhile.
            lock (hsHeldNotes)
            {
                foreach (int iNote in hsHeldNotes)
                    SendNote(iNote, 0, false);
                hsHeldNotes.Clear();
            }
        }

        private void SubscribeNotes(bool bOn)
        {
            // Always detaches first, so the handler sits on at most one input, once.
            if (miListening != null)
            {
                miListening.MidiNoteEvent -= HandleMidiNoteEvent;
                miListening.StartOrStopIfSubscribedOrNot();
                miListening = null;
            }
            // Only a set input with a non-negative device number is listened to.
            if (bOn && pvtMidiInInterface != null && pvtMidiInInterface.iDeviceNum >= 0)
            {
                miListening = pvtMidiInInterface;
                miListening.MidiNoteEvent += HandleMidiNoteEvent;
                // Lets this input open now that it has a listener; the same call on the old input
                // above lets that one close if no listeners remain.
                miListening.StartOrStopIfSubscribedOrNot();
            }
        }

        /// <summary>
        /// Met when every condition is; with a frame, each condition first gets its move's value.
        /// </summary>
        public bool EvaluateConditions(Controller.MotionState ms)
        {
            // With no conditions, the rule counts as met.
            bool bMet = true;
            foreach (RuleCondition rc in RuleConditionCollection)
            {
                // With a null frame, each condition is judged on the value it last received.
                if (ms != null && rc.mMove != null)
                    rc.dRawNormalizedMoveVal = ms.fValue[(int)rc.mMove.mMotion];
                // &= rather than && keeps the loop going after a failing condition, so every
                // condition receives this frame's value.
                bMet &= rc.bConditionMet;
            }
            return bMet;
        }

        private static double Smooth(double dFrom, double dTo, int iAmount)
        {
            if (double.IsNaN(dFrom))
                return dTo;
            // The step is (to - from) × (1 - 0.99 × amount / 100). Amount 0 jumps straight to the
            // target, 100 moves 1% per frame, and 50 moves 50.5%: from 0 toward 1 it gives 0.505.
            return dFrom + (dTo - dFrom) * (1.0 - 0.99 * Math.Min(Math.Max(iAmount, 0), 100) / 100.0);
        }

        private void HandleMotionEvent(object sender, Controller.MotionEventArgs e)
        {
            Controller.MotionState ms = e.msState;
            // A rule with no move ignores frames.
            if (pvtMove == null)
                return;
            // fValue is indexed by the motion's enum value.
            double dHand = ms.fValue[(int)pvtMove.mMotion];
            bool bMet = EvaluateConditions(ms);
            // first match only: the first such rule whose conditions are met takes the frame
            if (bFirstMatchOnly && bMet)
            {
                // msFirstMatchFrame is static and compared by reference. The first
                // first-match-only rule whose conditions hold on a frame claims it, and each later
                // one on that frame counts as unmet. Rules without bFirstMatchOnly neither claim
                // nor yield.
                if (msFirstMatchFrame == ms)
                    bMet = false;
                else
                    msFirstMatchFrame = ms;
            }

            // hold or rest; holding sends nothing
            bool bMuted = bMute || bGlobalMute || (bOnlySolos && !bSolo);
            bool bRest = false;
            if (!ms.bHand || bMuted || !bMet)
            {
                // The reasons rank as no hand, then muted, then conditions; only the first that
                // applies picks the rest flag. If that flag is off, the rule holds: it returns
                // without sending anything or changing state.
                bRest = !ms.bHand ? bRestOnNoHands : bMuted ? bRestOnRuleMuted : bRestOnConditionsNotMet;
                if (!bRest)
                    return;
            }
            else if (dHand < dMotionRangeMin || dHand > dMotionRangeMax)
            {
                // Out of range with rest off clamps: with range 0.2..0.8, a hand at 0.9 gives 0.8.
                bRest = bRestOnOutOfRange;
                if (!bRest)
                    dHand = Math.Min(Math.Max(dHand, dMotionRangeMin), dMotionRangeMax);
            }

            // rest, pickup and resume
            if (bRest)
            {
                bResting = true;
                bResuming = false;
                // dMotion glides toward the rest value using iNoHandsSmoothing, whatever the
                // reason for resting.
                dMotion = Smooth(dMotion, dNoHandsMotionValue, iNoHandsSmoothing);
                // Records the hand's position while at rest, so sticky pickup can test for
                // crossing on the first live frame.
                dLastHand = ms.bHand ? dHand : double.NaN;
            }
            else
            {
                bLastOtherHand = ms.bOtherHand;
                // Crossing means the previous and current positions' distances from the rest have
                // a product of zero or less. Example: rest 0.5, last 0.3, now 0.6 gives -0.2 × 0.1
                // = -0.02, so the hand has crossed. With no earlier hand (NaN), only an exact
                // match takes over; the next frame then has a last value to test.
                if (bResting && bStickyPickup && !double.IsNaN(dMotion))
                {
                    // the hand takes over once it reaches or crosses where the rule rests
                    bool bCrossed = !double.IsNaN(dLastHand) && (dLastHand - dMotion) * (dHand - dMotion) <= 0;
                    dLastHand = dHand;
                    // Until the hand crosses, the rule keeps its rest value and sends nothing.
                    if (!bCrossed && dHand != dMotion)
                        return;
                }
                if (bResting)
                {
                    bResting = false;
                    bResuming = true;
                }
                dLastHand = dHand;
                // Resume smoothing applies only while resuming; otherwise amount 0 follows the
                // hand exactly.
                dMotion = Smooth(dMotion, dHand, bResuming ? iResumeSmoothing : 0);
                // Resuming ends once the motion is within 0.001 of the hand.
                if (Math.Abs(dMotion - dHand) < 0.001)
                    bResuming = false;
            }

            // map through the motion range, invert, curve and send range
            double dShare = dMotionRangeMax > dMotionRangeMin ? (dMotion - dMotionRangeMin) / (dMotionRangeMax - dMotionRangeMin) : 0;
            // dShare is the motion's place in the range, and 0 for a zero or reversed range. With
            // range 0.2..0.8, dMotion 0.5 gives 0.5. Clamping keeps it in 0..1, because a rest
            // value can lie outside the range.
            dShare = Math.Min(Math.Max(dShare, 0), 1);
            // XOR: the other hand flips the invert setting, so with both options on, the other
            // hand is not inverted.
            if (bRangeInvert ^ (bRangeInvertOnOtherHand && bLastOtherHand))
                dShare = 1 - dShare;
            // The curve reshapes the share, which is then placed in the send range: with send
            // range 0.25..0.75, a curve value of 0.5 gives 0.5.
            double dTarget = dCCRangeMin + (dCCRangeMax - dCCRangeMin) * Curves.y(cRangeCurve.shape, dShare);
            // Clamping happens before smoothing, so dOut always stays within 0..1.
            dOut = Smooth(dOut, Math.Min(Math.Max(dTarget, 0), 1), iSmoothing);

            // The value goes out before the articulation; both use the same dOut.
            SendValue();
            SendArticulation();
        }

        // sends when the whole-number value changes
        private void SendValue()
        {
            // With no output, nothing is sent and iLastSent is left alone, so the value goes out
            // once an output is set.
            if (miMidiInterface == null)
                return;
            // iMidiChannel is 1-based and messages are 0-based: channel 1 sends on 0.
            byte bChannel = (byte)(iMidiChannel - 1);
            int iCC = iMidiCCNum;
            // Only CCs 1 to 31 go out at 14 bits; CC 0 and CCs 32 and up stay at 7 bits.
            bool bHiRes = b14Bit && iCC >= 1 && iCC <= 31;
            int iValue;
            // Math.Round rounds halves to even: dOut 0.5 gives 64 of 127, or 8192 of 16383 at 14
            // bits.
            if (iCC >= 0)
                iValue = (int)Math.Round(dOut * (bHiRes ? 16383 : 127));
            else if (iCC == -2 || iCC == -3)
            {
                // "Pitch Bend" spans 0..16383 across dOut. "Pitch Bend Up" spans 8192..16383, so
                // dOut 0 is the centre and dOut 1 is the top.
                iValue = iCC == -2 ? (int)Math.Round(dOut * 16383) : 8192 + (int)Math.Round(dOut * 8191);
                // A dead zone around the centre: at 5%, values within 409.6 of 8192 become 8192.
                if (Math.Abs(iValue - 8192) <= dNoBendPercent / 100.0 * 8192)
                    iValue = 8192;
            }
            else if (iCC == -4 || iCC == -5)
                iValue = (int)Math.Round(dOut * 127);
            else
                return;
            // Only a change in the whole-number value is sent; smaller moves send nothing.
            if (iValue == iLastSent)
                return;
            // The previous value is kept so MotionVelocity can tell when the velocity reaches or
            // leaves 0.
            int iPrevious = iLastSent;
            iLastSent = iValue;

            // "Notes" (-5) sends no message of its own; its value becomes the velocity of relayed
            // notes.
            if (iCC >= 0)
                miMidiInterface.outCC(bChannel, (byte)iCC, iValue, bHiRes);
            else if (iCC == -2 || iCC == -3)
                miMidiInterface.outPitchBend(bChannel, iValue);
            else if (iCC == -4)
                miMidiInterface.outAftertouch(bChannel, iValue);
            else
                MotionVelocity(iPrevious, iValue);
        }

        private void MotionVelocity(int iPrevious, int iValue)
        {
            // Written to the static, so every "Notes" rule relays notes at the velocity the last
            // one sent.
            iMotionVelocity = iValue;
            lock (hsHeldNotes)
            {
                // Falling from above 0 to 0 turns held notes off but keeps them in the set, so a
                // later rise can resend them. The first send has iPrevious -1, which matches
                // neither edge.
                if (iValue == 0 && iPrevious > 0 && bMotionNotesOff)
                {
                    foreach (int iNote in hsHeldNotes)
                        SendNote(iNote, 0, false);
                }
                else if (iValue > 0 && iPrevious == 0 && bResendNotes)
                {
                    // Rising from 0 replays the held notes at the new velocity, each one
                    // optionally preceded by its note-off.
                    foreach (int iNote in hsHeldNotes)
                    {
                        if (bNoteOffBeforeResend)
                            SendNote(iNote, 0, false);
                        SendNote(iNote, iValue, true);
                    }
                }
            }
        }

        /// <summary>
        /// Notes played on the input channel go out with the motion's velocity, or the key's own
        /// before any motion; a note held while the motion is at 0 with notes off stays silent.
        /// </summary>
        private void HandleMidiNoteEvent(object sender, MidiNoteEventArgs e)
        {
            // An iMidiInChannel of 1 matches event channel 0.
            if (e.Channel != iMidiInChannel - 1)
                return;
            lock (hsHeldNotes)
            {
                // A note-on with velocity 0 is handled as a note-off, as is usual in MIDI. A
                // note-off for a note not in the set is dropped.
                if (e.IsOn && e.Velocity > 0)
                {
                    // Added even when silent, so a later rise in velocity can resend it.
                    hsHeldNotes.Add(e.Note);
                    // -1 means no "Notes" rule has sent yet, so the key's own velocity is used.
                    int iVelocity = iMotionVelocity >= 0 ? iMotionVelocity : e.Velocity;
                    if (!(iVelocity == 0 && bMotionNotesOff))
                        SendNote(e.Note, iVelocity, true);
                }
                else if (hsHeldNotes.Remove(e.Note))
                    SendNote(e.Note, 0, false);
            }
        }

        private void SendNote(int iNote, int iVelocity, bool bOn)
        {
            // Notes go out on this rule's output and channel; with no output, nothing is sent.
            miMidiInterface?.outNoteOnOrOff((byte)(iMidiChannel - 1), (byte)iNote, iVelocity, bOn);
        }

        // the value's zone picks an articulation, sent once on entering it
        private void SendArticulation()
        {
            // With no articulations or no output, the zone is forgotten, so the first frame after
            // either appears sends one.
            int iCount = RuleArticulationCollection.Count;
            if (iCount == 0 || miMidiInterface == null)
            {
                iArticulationZone = -1;
                return;
            }
            // Zones split 0..1 evenly. With four articulations, dOut 0.6 gives zone 2; dOut 1.0
            // gives 4, which is held to 3.
            int iZone = Math.Min((int)(dOut * iCount), iCount - 1);
            // An articulation is sent only on entering a new zone; staying in a zone sends
            // nothing.
            if (iZone == iArticulationZone)
                return;
            iArticulationZone = iZone;
            RuleArticulation ra = RuleArticulationCollection[iZone];
            // The zone is recorded even when its articulation has no number, so nothing is sent
            // until a different zone is entered.
            if (ra.iCCorKeyNum < 0)
                return;
            byte bChannel = (byte)(iMidiChannel - 1);
            // A negative send value means 127.
            int iValue = ra.iSendValue < 0 ? 127 : ra.iSendValue;
            if (ra.bIsKS)
            {
                // A key switch is a note-on followed immediately by its note-off.
                miMidiInterface.outNoteOnOrOff(bChannel, (byte)ra.iCCorKeyNum, iValue, true);
                miMidiInterface.outNoteOnOrOff(bChannel, (byte)ra.iCCorKeyNum, 0, false);
            }
            else
                miMidiInterface.outCC(bChannel, (byte)ra.iCCorKeyNum, iValue, false);
        }

        /// <summary>
        /// Every setting under the keys MainWindow reads back, so loading a rule and writing it
        /// again gives the same text.
        /// </summary>
        public string JSON
        {
            get {
                // Keys are written in a fixed order; a null controller, move or input writes JSON
                // null.
                StringBuilder sb = new StringBuilder();
                using (JsonWriter writer = new JsonTextWriter(new System.IO.StringWriter(sb)))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartObject();
                    writer.WritePropertyName("Name");
                    writer.WriteValue(sRuleName);
                    writer.WritePropertyName("Controller");
                    writer.WriteValue(cController?.sName);
                    writer.WritePropertyName("Move");
                    writer.WriteValue(mMove?.sDesc);
                    writer.WritePropertyName("Send");
                    writer.WriteValue(sMidiCCDesc);
                    writer.WritePropertyName("Orientation");
                    // Orientation is written as 0 for horizontal and 1 otherwise.
                    writer.WriteValue(oCCBar == Orientation.Horizontal ? 0 : 1);
                    writer.WritePropertyName("MotionRangeMin");
                    writer.WriteValue(dMotionRangeMin);
                    writer.WritePropertyName("MotionRangeMax");
                    writer.WriteValue(dMotionRangeMax);
                    writer.WritePropertyName("RangeInvert");
                    writer.WriteValue(bRangeInvert);
                    writer.WritePropertyName("ResponseCurve");
                    writer.WriteValue(cRangeCurve.sDesc);
                    writer.WritePropertyName("CCRangeMin");
                    writer.WriteValue(dCCRangeMin);
                    writer.WritePropertyName("CCRangeMax");
                    writer.WriteValue(dCCRangeMax);
                    writer.WritePropertyName("Smoothing");
                    writer.WriteValue(iSmoothing);
                    writer.WritePropertyName("Mute");
                    writer.WriteValue(bMute);
                    writer.WritePropertyName("Solo");
                    writer.WriteValue(bSolo);
                    writer.WritePropertyName("RestOnNoHands");
                    writer.WriteValue(bRestOnNoHands);
                    writer.WritePropertyName("NoHandsMotionValue");
                    writer.WriteValue(dNoHandsMotionValue);
                    writer.WritePropertyName("NoHandsSmoothing");
                    writer.WriteValue(iNoHandsSmoothing);
                    writer.WritePropertyName("RestOnOutOfRange");
                    writer.WriteValue(bRestOnOutOfRange);
                    writer.WritePropertyName("RestOnRuleMuted");
                    writer.WriteValue(bRestOnRuleMuted);
                    writer.WritePropertyName("RestOnConditionsNotMet");
                    writer.WriteValue(bRestOnConditionsNotMet);
                    writer.WritePropertyName("StickyPickup");
                    writer.WriteValue(bStickyPickup);
                    writer.WritePropertyName("ResumeSmoothing");
                    writer.WriteValue(iResumeSmoothing);
                    writer.WritePropertyName("14Bit");
                    writer.WriteValue(b14Bit);
                    writer.WritePropertyName("NoBend");
                    writer.WriteValue(dNoBendPercent);
                    writer.WritePropertyName("InChannel");
                    writer.WriteValue(iMidiInChannel);
                    writer.WritePropertyName("MotionNotesOff");
                    writer.WriteValue(bMotionNotesOff);
                    writer.WritePropertyName("ResendNotes");
                    writer.WriteValue(bResendNotes);
                    writer.WritePropertyName("NoteOffBeforeResend");
                    writer.WriteValue(bNoteOffBeforeResend);
                    writer.WritePropertyName("InInterface");
                    writer.WriteValue(miMidiInInterface?.sName);
                    writer.WritePropertyName("RangeInvertOnOtherHand");
                    writer.WriteValue(bRangeInvertOnOtherHand);
                    writer.WritePropertyName("Articulations");
                    writer.WriteStartArray();
                    foreach (RuleArticulation ra in RuleArticulationCollection)
                        writer.WriteRawValue(ra.JSON);
                    writer.WriteEndArray();
                    writer.WritePropertyName("Automations");
                    writer.WriteStartArray();
                    foreach (AutoMapping am in AutoMappingCollection)
                        writer.WriteRawValue(am.JSON);
                    writer.WriteEndArray();
                    writer.WritePropertyName("Conditions");
                    writer.WriteStartArray();
                    foreach (RuleCondition rc in RuleConditionCollection)
                        writer.WriteRawValue(rc.JSON);
                    writer.WriteEndArray();
                    writer.WritePropertyName("FirstMatchOnly");
                    writer.WriteValue(bFirstMatchOnly);
                    writer.WriteEndObject();
                }
                return sb.ToString();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
