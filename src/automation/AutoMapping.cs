/*
 * Two bindable records that link a MIDI input to a target: AutoMapping ties a CC number or
 * key-switch note to an on-screen control, and PresetMapping ties a program change or key-switch
 * note to a named preset. Each class raises PropertyChanged through its own NotifyPropertyChanged
 * when a backed property is set, so bound grids refresh. Setting the text name parses it and fills
 * in the numeric field and the key-switch flag, so user edits should go through the name. The JSON
 * property writes the persisted fields by hand as an indented object.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace BriroFen.automation
{
    /// <summary>
    /// One automation row. It pairs a control with the MIDI number that drives it, plus a learning
    /// flag and a min or max side for range sliders.
    /// </summary>
    public class AutoMapping : INotifyPropertyChanged
    {
        private string pvtControlName = "";
        private Control pvtControl;
        private string pvtTitle = "MIDI Automation";
        private string pvtCCorKeyName = "";
        /// <summary>
        /// -1 means no valid CC or note has been parsed yet.
        /// </summary>
        private int pvtCCorKeyNum = -1;
        private bool pvtIsMidiLearning;

        public AutoMapping()
        {

        }

        public string sControlName            // the name of the variable connected to the control eg: iMinFlexion and not the control's X:Name
        {
            get { return pvtControlName; }
            set
            {
                pvtControlName = value;
                NotifyPropertyChanged();
            }
        }

        // Control reference to pass to MIDI_Receive
        public Control cControl
        {
            get { return (pvtControl); }
            set
            {
                pvtControl = value;
                NotifyPropertyChanged();
            }
        }

        public bool bIsMidiLearning
        {
            get { return pvtIsMidiLearning; }
            set
            {
                pvtIsMidiLearning = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Auto-property, so it raises no PropertyChanged. A grid column bound to it is not
        /// refreshed when the name setter changes it.
        /// </summary>
        public bool bIsKS { get; set; }                       // Not a note number (false) or Key Switch (true)
        /// <summary>
        /// Only matters when cControl is a RangeSlider, where it picks the " (min)" or " (max)"
        /// suffix. Changing it does not notify, so sTitle and sDisplayControlName are not re-read
        /// by bindings.
        /// </summary>
        public bool bIsMin { get; set; } = true;        // Used only for RangeSlider

        // These two properties are for the datagrid to show.
        //
        public string sTitle
        {
            get
            {
                // Adds the suffix only for a RangeSlider. For example, with bIsMin false the
                // result is "MIDI Automation (max)". For any other control, or a null control, the
                // title has no suffix.
                return (pvtTitle) +
                (cControl != null && cControl is RangeSlider ?
                    (bIsMin == true ? " (min)" : " (max)") : "");
            }
        }

        public string sDisplayControlName                 // Flexion (min) || Rule Mute
        {
            get {
                // Same suffix rule as sTitle. It is worked out once so that only the range-slider
                // cases and the default use it.
                string min_or_max = (cControl != null && cControl is RangeSlider ?
                    (bIsMin == true ? " (min)" : " (max)") : "");

                // Maps known variable names to readable labels. For example, "slCCRange" on a
                // RangeSlider with bIsMin false gives "Send Msg Range (max)". An unmatched name
                // such as "iMinFlexion" on a non-range control comes back unchanged.
                switch (sControlName)
                {
                    case "slMotionRange":
                        return ("Motion Range" + min_or_max); // (RangeSlider)
                    case "tbInvert":
                        return ("Reverse Motion");
                    case "tbInvertOtherHand":
                        return ("Reverse Motion For Other Hand");
                    case "tbSolo":
                        return ("Solo Rule");
                    case "tbMute":
                        return ("Mute Rule");
                    case "tbGlobalMute":
                        return ("Global Mute");
                    case "tbNoHands":
                        return ("Rest When No Hands");
                    case "tbOutOfRange":
                        return ("Rest When Out Of Motion Range");
                    case "tbRuleMuted":
                        return ("Rest When Rule Muted");
                    case "tbCondsNotMet":
                        return ("Rest When Conditions Not Met");
                    case "slNoHands":
                        return ("Rest Position");
                    case "slNoHandsSmoothing":
                        return ("Rest Return Smoothing");
                    case "slPickupSmoothing":
                        return ("Resume Smoothing");
                    case "tbStickyPickup":
                        return ("Pickup to Resume");
                    case "slCCRange":
                        return ("Send Msg Range" + min_or_max); // (RangeSlider)
                    case "slSmoothing":
                        return ("Send Msg Smoothing");
                    case "slNoBend":
                        return ("Snap to No Bend");
                    case "tbBowNoteOff":
                        return ("Note Off at Low Speed");
                    case "tbBowRebow":
                        return ("Re-Sound Notes");
                    case "tbBowNoteOffBeforeRebow":
                        return ("Note Off Before Resend");
                    default:                    // Just return the control name if no case fits^
                        return (sControlName + min_or_max);
                }
            }
        }

        public string sCCorKeyName
        {
            get { return pvtCCorKeyName; }
            set
            {
                // The raw text is stored and announced before parsing, so the typed text is kept
                // even when it parses to nothing.
                pvtCCorKeyName = value;
                NotifyPropertyChanged();

                // The tests run in order: plain number, then "CC"-prefixed number, then note name.
                // The first one that yields 0–127 wins. A null value fails the first parse and
                // then throws a NullReferenceException at ToUpper.
                int iCCorKeyNum = -1;

                // For each type, validate text box input
                if (int.TryParse(value, out iCCorKeyNum) &&
                    iCCorKeyNum >= 0 && iCCorKeyNum <= 127)                      // if value = # in range 0-127
                {
                    // "this." reaches the property, which the local variable shadows. Going
                    // through the setter raises PropertyChanged for iCCorKeyNum. For example, "64"
                    // gives 64 with bIsKS false.
                    this.iCCorKeyNum = iCCorKeyNum;
                    this.bIsKS = false;
                    return;
                }
                // The prefix check is case-insensitive, so "cc7" gives 7. "CC" on its own leaves
                // an empty remainder that fails TryParse. "CC200" fails the range check and falls
                // through to the note-name lookup.
                if (value.ToUpper().StartsWith("CC") &&
                    int.TryParse(value.Substring(2), out iCCorKeyNum) &&
                    iCCorKeyNum >= 0 && iCCorKeyNum <= 127)                      // if starts with CC and rest is int in range 0-127
                {
                    this.iCCorKeyNum = iCCorKeyNum;
                    this.bIsKS = false;
                    return;
                }
                // Any text that is not accepted as a number, including "128" or "-1", ends up
                // here. A result in range marks the mapping as a key switch.
                int val = MidiNoteName.GetNoteNumber(value);                     // not int or CCXXX, so should be note name
                if (val >= 0 && val <= 127)                                     // num in range 0-127
                {
                    this.iCCorKeyNum = val;
                    this.bIsKS = true;
                    return;
                }
                // bIsKS keeps whatever value it had before.
                this.iCCorKeyNum = -1;                                               // nothing to send
            }
        }

        /// <summary>
        /// Setting this directly does not touch sCCorKeyName or bIsKS, so the three can disagree.
        /// </summary>
        public int iCCorKeyNum                          // The MIDI number or none if -1
        {
            get { return pvtCCorKeyNum; }
            set
            {
                pvtCCorKeyNum = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Identifies the mapping by its variable name, not by the readable label.
        /// </summary>
        public override string ToString()
        {
            return (sControlName);
        }

        // Tells the framework not to serialize this property.
        // Serialization happens when saving a file e.g. preset
        public bool ShouldSerializesTitle()
        {
            return false;
        }
        /// <summary>
        /// Serializers match the text after "ShouldSerialize" to the exact property name. Renaming
        /// sTitle, cControl or sDisplayControlName without renaming these methods brings those
        /// properties back into saved files.
        /// </summary>
        public bool ShouldSerializecControl()
        {
            return false;
        }
        public bool ShouldSerializesDisplayControlName()
        {
            return false;
        }

        /// <summary>
        /// Writes five fields under unprefixed keys. Title, control, display name and
        /// bIsMidiLearning are left out. No WriteEndObject is called: disposing the writer at the
        /// end of the using block closes the open object, so the text is read only after the block.
        /// </summary>
        public string JSON
        {
            get
            {
                var sb = new StringBuilder();
                using (JsonWriter jw = new JsonTextWriter(new System.IO.StringWriter(sb)))
                {
                    jw.Formatting = Formatting.Indented;
                    jw.WriteStartObject();
                    jw.WritePropertyName("ControlName");
                    jw.WriteValue(this.sControlName);
                    jw.WritePropertyName("CCorKeyName");
                    jw.WriteValue(this.sCCorKeyName);
                    jw.WritePropertyName("CCorKeyNum");
                    jw.WriteValue(this.iCCorKeyNum);
                    jw.WritePropertyName("IsKS");
                    jw.WriteValue(this.bIsKS);
                    jw.WritePropertyName("IsMin");
                    jw.WriteValue(this.bIsMin);
                }
                return sb.ToString();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter announces
        /// itself without a string literal.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Preset counterpart of AutoMapping. It has the same learning flag and number parsing, but
    /// uses a "PC" prefix and has no control or min/max side.
    /// </summary>
    public class PresetMapping : INotifyPropertyChanged
    {
        private string pvtName = "";
        private string pvtPCorKeyName = "";
        private int pvtPCorKeyNum = -1;
        private bool pvtIsMidiLearning;

        public PresetMapping()
        {

        }

        public string sName            // BandPass (Q = 5) or DistoPlus 
        {
            get { return pvtName; }
            set
            {
                // A null value keeps the previous name, but PropertyChanged still fires. A
                // non-null value is stored as a fresh copy.
                if (value != null)
                    pvtName = string.Copy(value);
                NotifyPropertyChanged();
            }
        }

        public bool bIsMidiLearning
        {
            get { return pvtIsMidiLearning; }
            set
            {
                pvtIsMidiLearning = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// As in AutoMapping, this auto-property changes without notification.
        /// </summary>
        public bool bIsKS { get; set; }                       // Not a note number (false) or Key Switch (true)

        public string sPCorKeyName
        {
            get { return pvtPCorKeyName; }
            set
            {
                // Same parsing order as sCCorKeyName. The raw text is stored first, then the
                // number and key-switch flag are derived from it.
                pvtPCorKeyName = value;
                NotifyPropertyChanged();

                int iPCorKeyNum = -1;

                // For each type, validate text box input
                if (int.TryParse(value, out iPCorKeyNum) &&
                    iPCorKeyNum >= 0 && iPCorKeyNum <= 127)                      // if value = # in range 0-127
                {
                    this.iPCorKeyNum = iPCorKeyNum;
                    this.bIsKS = false;
                    return;
                }
                // For example, "pc12" gives 12 with bIsKS false. "PC" on its own or "PC130" falls
                // through to the note-name lookup.
                if (value.ToUpper().StartsWith("PC") &&
                    int.TryParse(value.Substring(2), out iPCorKeyNum) &&
                    iPCorKeyNum >= 0 && iPCorKeyNum <= 127)                      // if starts with PC and rest is int in range 0-127
                {
                    this.iPCorKeyNum = iPCorKeyNum;
                    this.bIsKS = false;
                    return;
                }
                int val = MidiNoteName.GetNoteNumber(value);                     // not int or PCXXX, so should be note name
                if (val >= 0 && val <= 127)                                     // num in range 0-127
                {
                    this.iPCorKeyNum = val;
                    this.bIsKS = true;
                    return;
                }
                // No valid match. bIsKS keeps whatever value it had before.
                this.iPCorKeyNum = -1;                                               // nothing to send
            }
        }

        /// <summary>
        /// Like iCCorKeyNum, setting this directly leaves the name text unchanged.
        /// </summary>
        public int iPCorKeyNum                          // The MIDI number or none if -1
        {
            get { return pvtPCorKeyNum; }
            set
            {
                pvtPCorKeyNum = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Returns the preset name, which can be empty but never null because the setter ignores
        /// null.
        /// </summary>
        public override string ToString()
        {
            return (sName);
        }

        /// <summary>
        /// Writes four fields. bIsMidiLearning is not persisted. The object is completed when the
        /// writer is disposed.
        /// </summary>
        public string JSON
        {
            get
            {
                var sb = new StringBuilder();
                using (JsonWriter jw = new JsonTextWriter(new System.IO.StringWriter(sb)))
                {
                    jw.Formatting = Formatting.Indented;
                    jw.WriteStartObject();
                    jw.WritePropertyName("Name");
                    jw.WriteValue(this.sName);
                    jw.WritePropertyName("PCorKeyName");
                    jw.WriteValue(this.sPCorKeyName);
                    jw.WritePropertyName("PCorKeyNum");
                    jw.WriteValue(this.iPCorKeyNum);
                    jw.WritePropertyName("IsKS");
                    jw.WriteValue(this.bIsKS);
                }
                return sb.ToString();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Same CallerMemberName pattern as AutoMapping, so every backed setter announces its own
        /// name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
