/*
 * Represents one condition of a rule: a controller move and an inclusive range that the move's
 * normalized value must fall in. bConditionMet is recomputed whenever the range or the raw value
 * changes. Range and move changes also ask the parent RuleSpec to re-evaluate its conditions, but
 * raw value changes do not. Assigning cController remaps the move to one with the same motion on
 * the new controller. JSON saves the move description and the range.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Controls;

namespace BriroFen.rules
{
    public class RuleCondition : INotifyPropertyChanged
    {
        private Controller.Move pvtMove;
        private double pvtMotionRangeMin;
        private Controller pvtController;

        /// <summary>
        /// Starts true and raises no notification. It stays true until a range or raw-value setter
        /// recomputes it, even though the initial raw value lies outside the default range.
        /// </summary>
        public bool bConditionMet { get; set; } = true;

        public Controller.Move mMove
        {
            get {
                return pvtMove;
            }
            set {
                pvtMove = value;
                if (rsParent != null)
                {
                    rsParent.EvaluateConditions(null);
                }
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The minimum defaults to 0.0.
        /// </summary>
        public double dMotionRangeMin
        {
            get {
                return pvtMotionRangeMin; 
            }
            set {
                pvtMotionRangeMin = value;
                // Inclusive bounds. With min 0.2 and max 0.8, a value of 0.8 is met and 0.81 is
                // not.
                if (pvtRawNormalizedMoveVal < pvtMotionRangeMin || pvtRawNormalizedMoveVal > pvtMotionRangeMax)
                {
                    bConditionMet = false;
                } else
                {
                    bConditionMet = true;
                }
                // Runs after bConditionMet is updated, so the parent sees the new state.
                if (rsParent != null)
                {
                    rsParent.EvaluateConditions(null);
                }
                NotifyPropertyChanged();
            }
        }

        private double pvtMotionRangeMax = 1.0;
        public double dMotionRangeMax
        {
            get
            {
                return pvtMotionRangeMax;
            }
            set
            {
                pvtMotionRangeMax = value;
                if (pvtRawNormalizedMoveVal < pvtMotionRangeMin || pvtRawNormalizedMoveVal > pvtMotionRangeMax)
                {
                    bConditionMet = false;
                } else
                {
                    bConditionMet = true;
                }
                if (rsParent != null)
                {
                    rsParent.EvaluateConditions(null);
                }
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Starts at -1000, below the default 0–1 range, so any recomputation before a real value
        /// arrives reports the condition as not met.
        /// </summary>
        private double pvtRawNormalizedMoveVal = -1000;
        public double dRawNormalizedMoveVal
        {
            get {
                return pvtRawNormalizedMoveVal;
            }
            // Unlike the range and move setters, this does not call EvaluateConditions on the
            // parent.
            set {
                pvtRawNormalizedMoveVal = value;
                if (pvtRawNormalizedMoveVal < pvtMotionRangeMin || pvtRawNormalizedMoveVal > pvtMotionRangeMax)
                {
                    bConditionMet = false;
                }
                else
                {
                    bConditionMet = true;
                }
                NotifyPropertyChanged();
            }
        }

        public RuleSpec rsParent { get; set; }


        public Controller cController
        {
            get
            {
                return pvtController;
            }
            // Finds the first move on the new controller with the old move's mMotion. Each
            // non-matching step assigns mMoves[0], so with no match the result is the first move.
            // Each assignment goes through the mMove setter and re-evaluates the parent. Example:
            // with a match at index 2, mMove is set to mMoves[0] twice and then to mMoves[2].
            set
            {
                pvtController = value;
                if (pvtMove != null)
                {
                    Controller.Motions motionToFind = pvtMove.mMotion;
                    int i;
                    for (i = 0; i < pvtController.mMoves.Length; i++)
                    {
                        if (pvtController.mMoves[i].mMotion == motionToFind)
                        {
                            mMove = pvtController.mMoves[i];
                            break;
                        }
                        mMove = pvtController.mMoves[0];
                    }

                }
                else
                {
                    // With no previous move, the first move of the new controller is used.
                    mMove = pvtController.mMoves[0];
                }
                NotifyPropertyChanged();
            }
        }

        public override string ToString()
        {
            return pvtMove.sDesc;
        }

        /// <summary>
        /// The move is saved only as its sDesc text, not as an object or index.
        /// </summary>
        public string JSON
        {
            get {
                StringBuilder sb = new StringBuilder();
                using (JsonWriter writer = new JsonTextWriter(new System.IO.StringWriter(sb)))
                {

                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartObject();
                    writer.WritePropertyName("Move");
                    writer.WriteValue(this.mMove.sDesc);
                    writer.WritePropertyName("MotionRangeMin");
                    writer.WriteValue(this.dMotionRangeMin);
                    writer.WritePropertyName("MotionRangeMax");
                    writer.WriteValue(this.dMotionRangeMax);
                    writer.WriteEndObject();
                }
                return sb.ToString();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
