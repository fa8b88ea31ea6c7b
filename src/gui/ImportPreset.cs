/*
 * Holds a named preset with an observable list of rules, each pairing a name, a Controller.Move, a
 * MIDI message name and a JSON object. Presets sort by name.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriroFen.gui
{
    public class ImportPreset :IComparable<ImportPreset>
    {
        public string Name { get; set; }
        public ObservableCollection<ImportPresetRule> Rules { get; set; }

        public ImportPreset()
        {
            Rules = new ObservableCollection<ImportPresetRule>();
        }

        public int CompareTo(ImportPreset other)
        {
            // Uses culture-sensitive string comparison, so a null Name on this preset throws, and
            // so does a null other.
            return Name.CompareTo(other.Name);
        }
    }

    public class ImportPresetRule
    {
        public string Name { set; get; }
        public Controller.Move Move { set; get; }
        public string MidiMessageName { set; get; }
        public JObject JSON { set; get; }
    }


}
