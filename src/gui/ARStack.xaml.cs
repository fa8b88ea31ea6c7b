/*
 * A window that edits one RuleSpec's articulation list directly, so every add, delete, reorder or
 * learn changes the rule itself with no separate save step. On opening, it attaches note and CC
 * handlers to the MIDI inputs that match the main window's global input choice. While any
 * articulation is in learn mode, the next matching note or CC on the global channel is written
 * into it. On closing, it clears every learn flag and detaches the handlers, and each input then
 * starts or stops according to who still listens.
 */
using BriroFen.rules;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPF.JoshSmith.ServiceProviders.UI;

namespace BriroFen.gui
{
    /// <summary>
    /// Interaction logic for ARStack.xaml: edits one rule's articulations in place.
    /// </summary>
    public partial class ARStack : Window
    {
        /// <summary>
        /// Read for the global MIDI input and channel each time a message arrives, so changes there
        /// take effect while the window is open.
        /// </summary>
        private MainWindow parentWindow;
        private RuleSpec rsRule;

        public ARStack(MainWindow pWin, RuleSpec rs)
        {
            parentWindow = pWin;
            rsRule = rs;

            InitializeComponent();

            // Lets rows be dragged to reorder. RuleSpec picks an articulation by its position, so
            // reordering changes which motion zone sends which articulation.
            var dragMgr = new ListViewDragDropManager<RuleArticulation>(this.lvArticulations);

            // Learn listens on the global MIDI in interface, or on every device when it is Omni
            // (-2), as PresetSwitches does.
            foreach (MidiInInterface theMidiIn in MainWindow.MidiInInterfaceCollection)
            {
                // Negative device numbers are skipped, so only real inputs are attached; with Omni
                // (-2), every real input is attached.
                if (theMidiIn.iDeviceNum >= 0 && (theMidiIn.iDeviceNum == parentWindow.miGlobalMidiInInterface.iDeviceNum || parentWindow.miGlobalMidiInInterface.iDeviceNum == -2))
                {
                    theMidiIn.MidiNoteEvent += HandleMidiNoteEvent;
                    theMidiIn.MidiCCEvent += HandleMidiCCEvent;
                    // Called after subscribing, so the input can open now that it has listeners.
                    theMidiIn.StartOrStopIfSubscribedOrNot();
                }
            }
        }

        private void addart_Click(object sender, RoutedEventArgs e)
        {
            // Inserted at index 0, so a new entry appears on top and takes the lowest zone.
            rsRule.RuleArticulationCollection.Insert(0, new RuleArticulation());
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            // Each row's delete button carries that row's articulation as its DataContext.
            RuleArticulation theArt = ((FrameworkElement)sender).DataContext as RuleArticulation;
            MessageBoxResult result = MessageBox.Show("Articulation " + theArt.sName + " will be permanently deleted.  Okay?",
                      "Delete Articulation?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Yes)
            {
                rsRule.RuleArticulationCollection.Remove(theArt);
            }
        }

        private void deleteAllArts_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("ALL articulation entries will be permanently deleted.  Okay?",
                          "Delete ALL Articulations?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Yes)
            {
                // Empties the rule's list at once; the rule then sends no articulations.
                rsRule.RuleArticulationCollection.Clear();
            }
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RulesZoomOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Steps by the slider's LargeChange; the slider keeps the value within its own bounds.
            this.slZoom.Value -= this.slZoom.LargeChange;
        }

        private void RulesZoomIn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.slZoom.Value += this.slZoom.LargeChange;
        }

        /// <summary>
        /// A double click resets the zoom to 1.0.
        /// </summary>
        private void slZoom_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((Slider)sender).Value = 1.0;
        }

        // Handling Midi Input: a learning entry takes the next note as a key switch or the next
        // CC, then stops learning.

        void HandleMidiNoteEvent(object sender, MidiNoteEventArgs e)
        {
            // Events carry 0-based channels while the stored global channel is 1-based, so a
            // setting of 1 matches channel 0.
            if (e.Channel != this.parentWindow.iGlobalMidiInChannel - 1) return;

            // Every entry in learn mode takes the same note, not just the first one.
            foreach (RuleArticulation ra in rsRule.RuleArticulationCollection)
            {
                if (ra.bIsMidiLearning)
                {
                    ra.sCCorKeyName = MidiNoteName.GetNoteName(e.Note);
                    ra.bIsMidiLearning = false;
                }
            }
        }

        void HandleMidiCCEvent(object sender, MidiCCEventArgs e)
        {
            if (e.Channel != this.parentWindow.iGlobalMidiInChannel - 1) return;

            foreach (RuleArticulation ra in rsRule.RuleArticulationCollection)
            {
                if (ra.bIsMidiLearning)
                {
                    // The CC number is padded to three digits: CC 7 gives "CC 007".
                    ra.sCCorKeyName = "CC " + string.Format("{0:000}", e.CC);
                    ra.bIsMidiLearning = false;
                }
            }
        }

        private void ArticulationsWindow_Closed(object sender, EventArgs e)
        {
            // Learn flags are cleared so no entry stays waiting for input after the window is
            // gone.
            foreach (RuleArticulation ra in rsRule.RuleArticulationCollection)
                ra.bIsMidiLearning = false;
            // Handlers are removed from every input, not only the attached ones; removing a
            // handler that was never added does nothing.
            foreach (MidiInInterface theMidiIn in MainWindow.MidiInInterfaceCollection)
            {
                theMidiIn.MidiNoteEvent -= HandleMidiNoteEvent;
                theMidiIn.MidiCCEvent -= HandleMidiCCEvent;
                // Only real inputs, with non-negative device numbers, are asked to start or stop.
                if (theMidiIn.iDeviceNum >= 0)
                    theMidiIn.StartOrStopIfSubscribedOrNot();
            }
        }
    }
}
