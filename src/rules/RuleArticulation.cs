/*
 * Holds one articulation: a name, a CC-or-key text and a send-value text. Each text is parsed into
 * a number from 0 to 127, with -1 meaning it did not parse. Every setter raises PropertyChanged
 * for binding. Setting either text also sets its derived number, and for the CC-or-key text,
 * whether it is a key switch. JSON writes the texts and the derived values as one indented object.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace BriroFen.rules
{
    public class RuleArticulation: INotifyPropertyChanged
    {
        public RuleArticulation()
        {

        }

        private string pvtName = "";
        public string sName
        {
            get {
                return pvtName;
            }
            set {
                pvtName = value;
                NotifyPropertyChanged();
            }
        }

        private bool pvtIsMidiLearning = false;
        public bool bIsMidiLearning {
            get {
                return pvtIsMidiLearning;
            }
            set
            {
                pvtIsMidiLearning = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set only by the sCCorKeyName setter, and raises no change notification. It is true when
        /// the text resolved as a note name rather than a CC.
        /// </summary>
        public bool bIsKS { get; set; } = false;

        private string pvtCCorKeyName = "";
        public string sCCorKeyName {
            get {
                return pvtCCorKeyName; 
            }
            set {
                pvtCCorKeyName = value;
                NotifyPropertyChanged();

                // Order of parsing: a bare integer 0–127 counts as a CC ("64" gives 64). Next
                // comes a case-insensitive "CC" prefix ("cc11" gives 11). Last comes a note-name
                // lookup, which sets bIsKS. "200" fails the first step and falls through to the
                // note lookup. A null value fails TryParse and then throws at ToUpper.
                int testParseNumber = 0;
                if (int.TryParse(value, out testParseNumber)) {
                    if (testParseNumber >= 0 && testParseNumber <= 127) {
                        iCCorKeyNum = testParseNumber;
                        bIsKS = false;
                        return;
                    }
                }

                // "CC" alone leaves an empty remainder, which fails to parse and falls through to
                // the note lookup.
                if (value.ToUpper().StartsWith("CC"))
                {
                    if (int.TryParse(value.Substring(2), out testParseNumber))
                    {
                        if (testParseNumber >= 0 && testParseNumber <= 127)
                        {
                            iCCorKeyNum = testParseNumber;
                            bIsKS = false;
                            return;
                        }
                    }
                }

                int testNoteNumber = MidiNoteName.GetNoteNumber(value);
                // Any lookup result outside 0–127 falls through to -1.
                if (testNoteNumber >= 0 && testNoteNumber <= 127)
                {
                    iCCorKeyNum = testNoteNumber;
                    bIsKS = true;
                    return;
                }

                // Marks text that is neither a CC nor a note. bIsKS keeps its previous value in
                // this case.
                iCCorKeyNum = -1;
            }
        }

        /// <summary>
        /// Setting this directly does not change sCCorKeyName, so the text and the number can
        /// differ.
        /// </summary>
        private int pvtCCorKeyNum = -1;
        public int iCCorKeyNum { 
            get {
                return pvtCCorKeyNum;
            }
            set {
                pvtCCorKeyNum = value;
                NotifyPropertyChanged();
            }
        }

        private string pvtSendValueName = "";
        public string sSendValueName {
            get {
                return pvtSendValueName;
            }
            set {
                pvtSendValueName = value;
                NotifyPropertyChanged();

                // Only a plain integer from 0 to 127 counts, so "128" and "abc" both give -1.
                int testParseNumber = -1;
                if (int.TryParse(value, out testParseNumber))
                {
                    if (testParseNumber >= 0 && testParseNumber <= 127)
                    {
                        iSendValue = testParseNumber;
                        return;
                    }
                }

                iSendValue = -1;
            }
        }

        private int pvtSendValue = -1;
        public int iSendValue {
            get {
                return pvtSendValue;
            }
            set {
                pvtSendValue = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Lists bound to this object display the articulation's name.
        /// </summary>
        public override string ToString()
        {
            return sName;
        }

        /// <summary>
        /// Each read builds a new string holding the texts, the parsed numbers and bIsKS.
        /// </summary>
        public string JSON
        {
            get {
                StringBuilder sb = new StringBuilder();
                using (JsonWriter writer = new JsonTextWriter(new System.IO.StringWriter(sb)))
                {

                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartObject();
                    writer.WritePropertyName("Name");
                    writer.WriteValue(this.sName);
                    writer.WritePropertyName("CCorKeyName");
                    writer.WriteValue(this.sCCorKeyName);
                    writer.WritePropertyName("CCorKeyNum");
                    writer.WriteValue(this.iCCorKeyNum);
                    writer.WritePropertyName("IsKS");
                    writer.WriteValue(this.bIsKS);
                    writer.WritePropertyName("SendValueName");
                    writer.WriteValue(this.sSendValueName);
                    writer.WritePropertyName("SendValue");
                    writer.WriteValue(this.iSendValue);
                    writer.WriteEndObject();
                }
                return sb.ToString();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling setter's name. Setting sCCorKeyName therefore
        /// raises "sCCorKeyName" and then, through the iCCorKeyNum setter, "iCCorKeyNum".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
