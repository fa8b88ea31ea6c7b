/*
 * Window for editing the main window's preset mapping list, with drag reordering, add and delete
 * buttons and a zoom slider. The constructor subscribes note and program-change handlers on the
 * MIDI inputs that match the global input device, or on all of them when that device number is -2.
 * While a mapping is in MIDI-learn mode, each handler writes the incoming key or program into it,
 * but only for messages on the global channel. On close, learn mode is cleared, the handlers are
 * removed from every device, and each device re-evaluates whether it should listen.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using BriroFen.automation;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WPF.JoshSmith.ServiceProviders.UI;


namespace BriroFen.gui
{
    /// <summary>
    /// Interaction logic for PresetSwitches.xaml
    /// </summary>
    public partial class PresetSwitches : Window
    {
        /// <summary>
        /// The list's ItemsSource is bound to this window's collection, so edits made here change
        /// the main window's data directly.
        /// </summary>
        private MainWindow parentWindow;

        public PresetSwitches(MainWindow pWin)
        {
            parentWindow = pWin;

            InitializeComponent();

            // attach this ItemSource to the collection, update for display of numbersm and set bindings AGAIN...
            this.lvPresetMappings.ItemsSource = parentWindow.PresetMappingCollection;
            // Adds drag-and-drop reordering of rows; the move happens in the bound collection.
            var dragMgr = new ListViewDragDropManager<PresetMapping>(this.lvPresetMappings);

            // Setup to recieve KeyNum or PC#
            foreach (MidiInInterface theMidiIn in MainWindow.MidiInInterfaceCollection)
            {
                // Negative device numbers are skipped here and again on close.
                if (theMidiIn.iDeviceNum >= 0)
                {
                    // For example, a global device of 3 subscribes only device 3, and a global
                    // device of -2 subscribes every device numbered 0 or above.
                    if (theMidiIn.iDeviceNum == parentWindow.miGlobalMidiInInterface.iDeviceNum || parentWindow.miGlobalMidiInInterface.iDeviceNum == -2)
                    {
                        theMidiIn.MidiNoteEvent += HandleMidiNoteEvent;
                        theMidiIn.MidiProgChgEvent += HandleMidiProgChgEvent;
                        theMidiIn.StartOrStopIfSubscribedOrNot();  // Now listening even if PrewsetSwitches window is closed...
                    }
                }
            }

        } // constructor


        /// <summary>
        /// Removes the handlers only from the global interface object; PresetMappingWindow_Closed
        /// removes them from each device.
        /// </summary>
        ~PresetSwitches()
        {
            if (parentWindow.miGlobalMidiInInterface != null)
            {
                parentWindow.miGlobalMidiInInterface.MidiNoteEvent -= HandleMidiNoteEvent;
                parentWindow.miGlobalMidiInInterface.MidiProgChgEvent -= HandleMidiProgChgEvent;
            }
        }

 

        //---------------------------------------------------------------

        private void addpre_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 puts the new mapping at the top of the list.
            parentWindow.PresetMappingCollection.Insert(0, new PresetMapping());
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is its row's mapping, so the mapping removed is the one on
            // the clicked row.
            FrameworkElement fe = sender as FrameworkElement;
            PresetMapping thePreMap = fe.DataContext as PresetMapping;  // "as" faster than "is" then "as"
            MessageBoxResult result = MessageBox.Show("Automation mapping for preset " + thePreMap.sName + " will be permanently deleted.  Okay?",
                      "Delete Mapping?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Yes)
            {
                parentWindow.PresetMappingCollection.Remove(thePreMap);
            }
        }

        private void deleteAllPres_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("ALL articulation entries will be permanently deleted.  Okay?",
                          "Delete ALL Articulations?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Yes)
            {
                parentWindow.PresetMappingCollection.Clear();
            }
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //----------------------------------------------------------------------

        private void RulesZoomOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's Slider coerces Value into Minimum..Maximum, so repeated clicks stop at the
            // ends.
            this.slZoom.Value -= this.slZoom.LargeChange;
        }

        private void RulesZoomIn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.slZoom.Value += this.slZoom.LargeChange;
        }

        /// <summary>
        /// A double-click resets the zoom to 1.0.
        /// </summary>
        private void slZoom_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((Slider)sender).Value = 1.0;
        }

        // Handling Midi Input

        void HandleMidiNoteEvent(object sender, MidiNoteEventArgs e)
        {
            // Event channels are zero-based and the global setting is one-based, so a global
            // channel of 1 matches e.Channel 0; other channels are ignored.
            if (e.Channel != this.parentWindow.iGlobalMidiInChannel - 1) return;

            // Every mapping in learn mode takes the same note, and learn mode is then switched off
            // so later notes do not overwrite it.
            foreach (PresetMapping pm in parentWindow.PresetMappingCollection)
            {
                if (pm.bIsMidiLearning)
                {
                    pm.bIsKS = true;
                    pm.iPCorKeyNum = e.Note;
                    pm.sPCorKeyName = MidiNoteName.GetNoteName(e.Note);
                    pm.bIsMidiLearning = false;
                }
            }
        }


        void HandleMidiProgChgEvent(object sender, MidiProgChgEventArgs e)
        {
            if (e.Channel != this.parentWindow.iGlobalMidiInChannel - 1) return;

            foreach (PresetMapping pm in parentWindow.PresetMappingCollection)
            {
                if (pm.bIsMidiLearning)
                {
                    pm.bIsKS = true;
                    pm.iPCorKeyNum = e.Program;
                    // Pads to three digits, so program 5 becomes "PC 005".
                    pm.sPCorKeyName = "PC " + string.Format("{0:000}", e.Program);
                    pm.bIsMidiLearning = false;
                }
            }
        }

        private void PresetMappingWindow_Closed(object sender, EventArgs e)
        {
            foreach (PresetMapping pm in parentWindow.PresetMappingCollection)
            {
                // Clears learn mode so that reopening the window does not leave a mapping waiting
                // for input.
                pm.bIsMidiLearning = false;
            }
            // Leave every device the constructor listened on, with or without mappings.
            foreach (MidiInInterface theMidiIn in MainWindow.MidiInInterfaceCollection)
            {
                // Uses the same filter as the constructor; removing a handler that was never added
                // does nothing in C#.
                if (theMidiIn.iDeviceNum >= 0)
                {
                    theMidiIn.MidiNoteEvent -= HandleMidiNoteEvent;
                    theMidiIn.MidiProgChgEvent -= HandleMidiProgChgEvent;
                    // Re-evaluates listening now that this window's handlers are gone.
                    theMidiIn.StartOrStopIfSubscribedOrNot();
                }
            }
        }

    }
}
