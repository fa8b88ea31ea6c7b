/*
 * Turns controller moves into MIDI through a list of RuleSpec rules, and lists the MIDI output
 * devices, MIDI input devices and game controllers they can use. Named presets of those rules are
 * kept as JSON in Settings.Default. Presets live in joPresetCollection. Choosing a preset that
 * differs from the live state empties RuleSpecCollection and rebuilds each rule through
 * AddRuleFromJSON. A background loop compares GetCurrentPresetJSON with the joLoadedPreset
 * snapshot to decide whether Save is enabled. MIDI input events arrive off the UI thread and are
 * filtered by the global input channel; they can learn or fire automation mappings and preset
 * switches through the Dispatcher, and are echoed to the global output depending on the thru mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using BriroFen.automation;
using BriroFen.Properties;
using BriroFen.rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPF.JoshSmith.ServiceProviders.UI;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListView = System.Windows.Controls.ListView;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BriroFen
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Combines the user zoom slider with the automatic ScaleTransform that
        /// RulesWindow_SizeChanged applies, e.g. slider 1.2 with a layout scale of 0.9 gives 1.08.
        /// </summary>
        public float GetZoom()
        {
            return (float)(slZoom.Value * ((ScaleTransform)grMainWindow.LayoutTransform).ScaleX);
        }

        #region ObservableCollection Properties

        /// <summary>
        /// Below this width RulesWindow_SizeChanged shrinks the layout linearly. fMinScale is the
        /// scale the formula reaches at width zero before clamping, so the clamp stops it at 0.
        /// </summary>
        private static float fMinWidth = 950;
        private static float fMinScale = -0.05f;

        
        /// <summary>
        /// Bindable view onto ocPresets. updatePresetList refills that same instance in place, so
        /// bindings keep working after a refresh.
        /// </summary>
        public ObservableCollection<string> Presets {
            get => ocPresets;
            set { }
        }
        
        /// <summary>
        /// Rebuilds the sorted name list from every entry in the Presets array and writes the whole
        /// collection back to Settings, so each change to the presets is also persisted. Clearing
        /// ocPresets can drop the combo box selection, which is why callers set SelectedItem again
        /// afterwards.
        /// </summary>
        private void updatePresetList()
        {
            ocPresets.Clear();
            var uniquePresets = joPresetCollection["Presets"].Select(p => (string) p.SelectToken("Name")).ToArray();
            Array.Sort(uniquePresets);
            foreach (var preset in uniquePresets) {
                ocPresets.Add(preset);
            }

            Presets = ocPresets;
            Settings.Default.Presets = joPresetCollection.ToString();
            Settings.Default.Save();
        }

        private ObservableCollection<PresetMapping> _presetMappingCollection;

        /// <summary>
        /// Created on first read so bindings never see null. FillPresets may replace it with the
        /// mappings deserialized from Settings.
        /// </summary>
        public ObservableCollection<PresetMapping> PresetMappingCollection {
            get {
                if (_presetMappingCollection == null)
                    _presetMappingCollection = new ObservableCollection<PresetMapping>();
                return _presetMappingCollection;
            }
            set => _presetMappingCollection = value;
        }

        private ObservableCollection<RuleSpec> _ruleSpecCollection;

        /// <summary>
        /// Both the lazy getter and the setter attach RuleSpecCollectionChangedHandler, so a
        /// collection assigned here, as EmptyRuleSpecCollection does, still refreshes controller
        /// names on add, move and replace. After a null assignment, the next read creates a fresh
        /// hooked collection.
        /// </summary>
        public ObservableCollection<RuleSpec> RuleSpecCollection {
            get {
                if (_ruleSpecCollection == null) {
                    _ruleSpecCollection = new ObservableCollection<RuleSpec>();
                    _ruleSpecCollection.CollectionChanged += RuleSpecCollectionChangedHandler;
                }

                return _ruleSpecCollection;
            }
            set {
                _ruleSpecCollection = value;
                if (value != null) {
                    _ruleSpecCollection.CollectionChanged += RuleSpecCollectionChangedHandler;
                }
            }
        }

        private ObservableCollection<MidiOutInterface> _midiInterfaceCollection;

        public ObservableCollection<MidiOutInterface> MidiInterfaceCollection {
            get {
                if (_midiInterfaceCollection == null)
                    _midiInterfaceCollection = new ObservableCollection<MidiOutInterface>();
                return _midiInterfaceCollection;
            }
            set => _midiInterfaceCollection = value;
        }

        private MidiOutInterface _globalMidiInterface;

        /// <summary>
        /// Switching output closes the previous device, points every existing rule at the new one,
        /// saves its name and opens it. A non-zero result from Open is only reported in the
        /// snackbar for six seconds; the selection is kept.
        /// </summary>
        public MidiOutInterface miGlobalMidiInterface {
            get => _globalMidiInterface;
            set {
                if (_globalMidiInterface != null) _globalMidiInterface.Close();
                _globalMidiInterface = value;
                foreach (var r in RuleSpecCollection) r.miMidiInterface = _globalMidiInterface;
                NotifyPropertyChanged("miGlobalMidiInterface");
                Settings.Default.sMidiInterfaceName = _globalMidiInterface.sName;
                Settings.Default.Save();
                if (_globalMidiInterface.Open() != 0)
                    MainSnack.MessageQueue.Enqueue("Unable to open MIDI output " + _globalMidiInterface.sName +
                                                   ".  Are other programs using MIDI?  BriroFen may not function as expected.",
                        null,
                        null, null, false, false, TimeSpan.FromSeconds(6.0));
            }
        }

        private int _globalMidiChannel;

        /// <summary>
        /// Channels are 1-based as listed in lbChannels (1 to 16), and the MIDI handlers subtract
        /// one when sending, so channel 10 goes out as 9. Every rule is updated and the value is
        /// saved.
        /// </summary>
        public int iGlobalMidiChannel {
            get => _globalMidiChannel;
            set {
                _globalMidiChannel = value;
                foreach (var r in RuleSpecCollection) r.iMidiChannel = _globalMidiChannel;
                NotifyPropertyChanged("iGlobalMidiChannel");
                Settings.Default.iMidiChannel = _globalMidiChannel;
                Settings.Default.Save();
            }
        }

        private static ObservableCollection<MidiInInterface> _midiInInterfaceCollection;

        /// <summary>
        /// Static, so it is shared by all instances. GetMidiInterfaces clears and refills it with a
        /// None entry, each real input device and, when at least one exists, an Omni entry.
        /// </summary>
        public static ObservableCollection<MidiInInterface> MidiInInterfaceCollection {
            get {
                if (_midiInInterfaceCollection == null)
                    _midiInInterfaceCollection = new ObservableCollection<MidiInInterface>();
                return _midiInInterfaceCollection;
            }
            set => _midiInInterfaceCollection = value;
        }
        
        private MidiInInterface _globalMidiInInterface;

        /// <summary>
        /// Changing the input first detaches the handlers from all real devices. It then clears the
        /// record of devices already warned about, so a failure on the new choice is reported
        /// again, and subscribes through GetMidiEvents before saving the name.
        /// </summary>
        public MidiInInterface miGlobalMidiInInterface {
            get => _globalMidiInInterface;
            set {
                if (_globalMidiInInterface != null)
                    DoNotGetMidiEvents();
                _globalMidiInInterface = value;
                dWarnedReMidiOpen.Clear();
                GetMidiEvents();
                NotifyPropertyChanged("miGlobalMidiInInterface");
                Settings.Default.sGlobalMidiInInterfaceName = _globalMidiInInterface.sName;
                Settings.Default.Save();
            }
        }

        private int _globalMidiInChannel;

        /// <summary>
        /// Also 1-based. Each MIDI input handler drops events whose 0-based channel differs from
        /// this value minus one.
        /// </summary>
        public int iGlobalMidiInChannel {
            get => _globalMidiInChannel;
            set {
                _globalMidiInChannel = value;
                NotifyPropertyChanged("iGlobalMidiInChannel");
                Settings.Default.iGlobalMidiInChannel = _globalMidiInChannel;
                Settings.Default.Save();
            }
        }

        private ObservableCollection<Controller> _controllerCollection;

        public ObservableCollection<Controller> ControllerCollection {
            get {
                if (_controllerCollection == null)
                    _controllerCollection = new ObservableCollection<Controller>();
                return _controllerCollection;
            }
            set => _controllerCollection = value;
        }

        private Controller _globalController;

        /// <summary>
        /// The settings button is shown only for the tLeap controller type, which matches
        /// settings_Click casting the controller to ControllerLeap. The controller is pushed to
        /// every existing rule.
        /// </summary>
        public Controller cGlobalController {
            get => _globalController;
            set {
                _globalController = value;
                bSettings.Visibility = value.tType == Controller.ControlType.tLeap
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                foreach (var r in RuleSpecCollection) r.cController = _globalController;
                NotifyPropertyChanged("cGlobalController");
            }
        }

        private bool _autoPresetChangeNoWarning = true;

        /// <summary>
        /// When true, preset changes triggered by incoming MIDI skip the unsaved-rules prompt in
        /// cbPresets_SelectionChanged. The value is persisted on every change.
        /// </summary>
        public bool bAutoPresetChangeNoWarning {
            get => _autoPresetChangeNoWarning;
            set {
                _autoPresetChangeNoWarning = value;
                NotifyPropertyChanged("bAutoPresetChangeNoWarning");
                Settings.Default.bAutoPresetChangeNoWarning = value;
                Settings.Default.Save();
            }
        }

        private bool _lockLeapCalibration = true;

        /// <summary>
        /// Bindable flag with change notification only; unlike its neighbours it is not written to
        /// Settings here.
        /// </summary>
        public bool bLockLeapCalibration {
            get => _lockLeapCalibration;
            set {
                _lockLeapCalibration = value;
                NotifyPropertyChanged("bLockLeapCalibration");
            }
        }

        
        #endregion

        private Random rand = new Random();
        /// <summary>
        /// When set, the loaded preset name is stored on close and selected again at startup.
        /// </summary>
        public bool bPinPreset { get; set; } = false;
        public bool bHintPanels { get; set; } = true;

        /// <summary>
        /// Limits the minimize-to-tray balloon tip to the first time in each run.
        /// </summary>
        private bool _bNotifyOnceOnMinimizeToTray = true;

        /// <summary>
        /// Its ListView is set to null while popups or non-draggable controls are in use and set
        /// back to lvRuleSpecs afterwards, which turns row dragging off and on.
        /// </summary>
        public ListViewDragDropManager<RuleSpec> dragManager;
        private System.Windows.Forms.NotifyIcon _notifyIcon;

        //
        // preset management
        //
        private JObject joPresetCollection = JObject.Parse("{ \"Presets\":[] }");
        /// <summary>
        /// Sorted preset names shown in cbPresets, refilled only by updatePresetList.
        /// </summary>
        private ObservableCollection<string> ocPresets = new ObservableCollection<string>();
        /// <summary>
        /// Device numbers of inputs that failed to start and were already reported, so
        /// GetMidiEvents warns at most once per device until the global input changes.
        /// </summary>
        private Dictionary<int, bool> dWarnedReMidiOpen = new Dictionary<int, bool>();
        /// <summary>
        /// Snapshot of the preset as last loaded or saved. EnableSaveButton compares it with the
        /// live state, and null means no preset is loaded.
        /// </summary>
        private JObject joLoadedPreset;
        /// <summary>
        /// Name of the loaded preset, used to find its node in joPresetCollection and to tell a
        /// rename from the current name.
        /// </summary>
        private string sSelectedPresetName;
        /// <summary>
        /// True only while a MIDI handler sets cbPresets.SelectedValue, letting
        /// cbPresets_SelectionChanged tell automated switches from user choices.
        /// </summary>
        private bool bAutomatedPresetChange;

        /// <summary>
        /// Window-wide automation mappings. FillGlobalAutomation replaces them at startup, and
        /// MidiAutomateClosed saves them.
        /// </summary>
        public ObservableCollection<AutoMapping> AutoMappingCollection { get; set; }
            = new ObservableCollection<AutoMapping>();

        /// <summary>
        /// Exposes the shared curve list for binding.
        /// </summary>
        public List<Curve> lCurves { get; } = Curves.lCurves;

        /// <summary>
        /// Startup order matters. Named controls exist only after InitializeComponent. The MIDI
        /// globals and the controller must be set before presets load, so AddRuleFromJSON can give
        /// rules their interface, channel and controller. A pinned preset is selected last, so
        /// cbPresets_SelectionChanged loads it into a ready window.
        /// </summary>
        public MainWindow()
        {
            // Upgrade runs only while bUpgradeNeeded is set. If it throws, the flag is not
            // cleared, so the next start tries again.
            if (Settings.Default.bUpgradeNeeded) {
                try {
                    Settings.Default.Upgrade();
                    Settings.Default.bUpgradeNeeded = false;
                    Settings.Default.Save();
                }
                catch {
                }
            }

            InitializeComponent();
            puAuto.DataContext = amCurrentAutoMapping;
            RulesWindow.DataContext = this;
            GetMidiInterfaces();
            GetControllers();

            // GetControllers always adds ControllerLeap first, so index 0 is that controller until
            // a preset chooses another.
            cGlobalController = ControllerCollection[0];
            FillRules();
            FillPresets();
            FillGlobalAutomation();
            var p = Settings.Default.WindowLocation;
            var s = Settings.Default.WindowSize;
            // Saved geometry is applied only when every value is positive; a zero or negative
            // location or size keeps the XAML defaults.
            if (s.Width > 0 && s.Height > 0 && p.X > 0 && p.Y > 0) {
                Left = p.X;
                Top = p.Y;
                Width = s.Width;
                Height = s.Height;
            }

            PinPreset(Settings.Default.PinPreset);
            KeepOnTop(Settings.Default.Topmost);
            SetThru(Settings.Default.Thru);
            // Enables reordering rule rows by dragging within lvRuleSpecs.
            dragManager = new ListViewDragDropManager<RuleSpec>(lvRuleSpecs, this);
            try {
                tbVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch {
            }

            // Polls once a second for unsaved changes. IsBackground lets the process end without
            // stopping this thread.
            new Thread(EnableSaveButton) {IsBackground = true}.Start();
            // The continuation runs on a thread-pool thread, so the check for an empty rule list
            // and the storyboard start are marshalled to the UI thread with Dispatcher.Invoke.
            Task.Delay(10000).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!lvRuleSpecs.HasItems)
                        if (FindResource("sbPulseNewButton") is Storyboard story)
                            BeginStoryboard(story);
                });
            });
            // Setting SelectedValue raises cbPresets_SelectionChanged, which loads the pinned
            // preset's rules.
            if (bPinPreset && Presets.Contains(Settings.Default.PinnedPreset))
                cbPresets.SelectedValue = Settings.Default.PinnedPreset;
            if (Settings.Default.bStartMinimized) WindowState = WindowState.Minimized;
        }

        ~MainWindow()
        {
            // Stops the selected input and detaches the handlers when the window object is
            // finalized.
            _globalMidiInInterface.Stop();
            DoNotGetMidiEvents();
        }

        //
        // Data binding - notify when property changes
        //
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RuleSpecCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Remove and Reset are ignored, so only added, moved or replaced rules cause every
            // rule's controller to be reassigned.
            if (e.Action == NotifyCollectionChangedAction.Add ||
                e.Action == NotifyCollectionChangedAction.Move ||
                e.Action == NotifyCollectionChangedAction.Replace)
                foreach (var r in RuleSpecCollection)
                    r.cController = r.cController; // trigger .cController PropertyChanged event (for name)
        }

        
        /// <summary>
        /// Enumerates winmm output devices by index and selects the one whose name was saved, the
        /// last match if names repeat, or else device 0. It fills the 1 to 16 channel lists, then
        /// builds the input list as None, each input device, and Omni, choosing the saved input or
        /// None.
        /// </summary>
        private void GetMidiInterfaces()
        {
            var numDevs = MidiTools.midiOutGetNumDevs();
            var devCaps = new MidiTools.MidiOutCaps();
            for (var i = 0; i < numDevs; ++i) {
                MidiTools.midiOutGetDevCaps(i, ref devCaps, (uint) Marshal.SizeOf(devCaps));
                var mi = new MidiOutInterface {
                    mocCaps = devCaps,
                    iDeviceNum = i,
                    iHandle = -1
                };
                MidiInterfaceCollection.Add(mi);
                // Assigning the property opens the device at once, so a saved device is opened
                // during enumeration.
                if (mi.sName == Settings.Default.sMidiInterfaceName)
                    miGlobalMidiInterface = mi;
            }

            if (miGlobalMidiInterface == null) miGlobalMidiInterface = MidiInterfaceCollection[0];

            // Both channel lists show 1 to 16, the same 1-based numbers the channel properties
            // store.
            for (var i = 0; i < 16; ++i) {
                lbChannels.Items.Add(i + 1);
                lbInChannels.Items.Add(i + 1);
            }

            // Assigning the stored channels pushes the output channel to the (still empty) rule
            // list and saves both values again.
            iGlobalMidiChannel = Settings.Default.iMidiChannel;
            iGlobalMidiInChannel = Settings.Default.iGlobalMidiInChannel;


            // The None (-1) and Omni (-2) entries are not devices. GetMidiEvents skips negative
            // device numbers when subscribing, and -2 as the global choice means every real input
            // is subscribed.
            var devCapsIn = new MidiTools.MidiInCaps();
            devCapsIn.szPname = "- None -";
            MidiInInterface miiNone = new MidiInInterface {
                micCaps = devCapsIn,
                iDeviceNum = -1,
                iHandle = -1
            };
            devCapsIn.szPname = "- Omni/All -";
            MidiInInterface miiOmni = new MidiInInterface {
                micCaps = devCapsIn,
                iDeviceNum = -2,
                iHandle = -1
            };
            MidiInInterface foundMii = miiNone;
            MidiInInterfaceCollection.Clear();
            MidiInInterfaceCollection.Add(miiNone);
            numDevs = MidiTools.midiInGetNumDevs();
            var devCapsOut = new MidiTools.MidiInCaps();

            for (var i = 0; i < numDevs; ++i) {
                MidiTools.midiInGetDevCaps(i, ref devCapsOut, (uint) Marshal.SizeOf(devCapsIn));
                MidiInInterface mi = new MidiInInterface {
                    micCaps = devCapsOut,
                    iDeviceNum = i,
                    iHandle = -1
                };
                MidiInInterfaceCollection.Add(mi);
                if (mi.sName == Settings.Default.sGlobalMidiInInterfaceName)
                    foundMii = mi;
            }

            // Omni is offered only when at least one real input exists.
            if (numDevs > 0) {
                MidiInInterfaceCollection.Add(miiOmni);
                if (miiOmni.sName == Settings.Default.sGlobalMidiInInterfaceName)
                    foundMii = miiOmni;
            }

            // Assigning the property subscribes the MIDI handlers and saves the name.
            miGlobalMidiInInterface = foundMii;
        }

        /// <summary>
        /// Picks the input for a new or loaded rule. It prefers the entry named by
        /// Settings.sMidiInInterfaceName (last match wins), then the global input when it is a real
        /// device, then the first entry, which GetMidiInterfaces makes the None entry. It returns
        /// null only for an empty collection.
        /// </summary>
        private MidiInInterface GetDefaultMidiInInterface()
        {
            MidiInInterface mi0 = null;
            foreach (var mii in MidiInInterfaceCollection)
                if (mii.sName == Settings.Default.sMidiInInterfaceName)
                    mi0 = mii;
            if (mi0 == null && miGlobalMidiInInterface != null && miGlobalMidiInInterface.iDeviceNum >= 0)
                mi0 = miGlobalMidiInInterface;
            else if (mi0 == null && MidiInInterfaceCollection.Count > 0) mi0 = MidiInInterfaceCollection[0];
            return mi0;
        }

        private void GetControllers()
        {
            // The ControllerLeap entry is always first; the constructor relies on that for its
            // default controller.
            ControllerCollection.Add(new ControllerLeap());
            // one joystick controller for each stick winmm reads, numbered from 1 for display
            var iJoys = 0;
            for (var i = 0; i < ControllerJoy.joyGetNumDevs(); i++)
                if (ControllerJoy.IsConnected(i))
                    ControllerCollection.Add(new ControllerJoy(++iJoys) { iJoyId = i });
        }

        private void FillRules()
        {
        }

        /// <summary>
        /// Loads the stored preset JSON, falling back to an empty Presets array when it is missing
        /// or malformed. If no preset is named - Blank -, it adds the default from sDefPreBlank. It
        /// then persists the list and loads the saved preset mappings. Preset buttons start
        /// disabled until a preset is selected.
        /// </summary>
        private void FillPresets()
        {
            bSave.IsEnabled = bRename.IsEnabled = bExport.IsEnabled = bDelete.IsEnabled = false;
            joPresetCollection = JObject.Parse("{ \"Presets\":[] }");
            try {
                joPresetCollection = JObject.Parse(Settings.Default.Presets);
            }
            catch {
            }

            // Presets without a Name give null here, which never equals - Blank -.
            if (joPresetCollection["Presets"].Select(p => (string) p["Name"])
                .Contains("- Blank -") == false)
                ((JArray) joPresetCollection["Presets"])
                    .Add(JObject.Parse(Settings.Default.sDefPreBlank));

            updatePresetList();

            //
            // default for bAutoPresetChangeNoWarning
            //
            bAutoPresetChangeNoWarning = Settings.Default.bAutoPresetChangeNoWarning;

            //
            // load preset mappings for presets and program change events
            //
            try {
                // A deserialization error leaves the existing collection in place.
                PresetMappingCollection =
                    JsonConvert.DeserializeObject<ObservableCollection<PresetMapping>>(Settings
                        .Default.sPresetMappingCollection);
            }
            catch {
            }
        }

        /// <summary>
        /// Null or unreadable JSON both give an empty collection, which lets HandleMidiCCEvent loop
        /// over it without a null check.
        /// </summary>
        private void FillGlobalAutomation()
        {
            try {
                AutoMappingCollection = JsonConvert.DeserializeObject<ObservableCollection<AutoMapping>>(
                    Settings
                        .Default.sGlobalAutoMappingCollection);
                if (AutoMappingCollection == null) AutoMappingCollection = new ObservableCollection<AutoMapping>();
            }
            catch {
                AutoMappingCollection = new ObservableCollection<AutoMapping>();
            }
        }

        /// <summary>
        /// Runs on a background thread started from RulesWindow_Loaded. Unless snoozed, it
        /// downloads the latest version string. If that differs from the assembly version and from
        /// the version the user chose to ignore, it restores the window and shows the CheckUpdate
        /// dialog on the UI thread.
        /// </summary>
        private void CheckForUpdates()
        {
            // Defaulting the snooze to now means an unreadable setting never blocks the check,
            // because Now is not earlier than itself.
            var dtSnooze = DateTime.Now;
            try {
                dtSnooze = Settings.Default.dtSnoozeUpdatesUntil;
            }
            catch {
            }

            if (DateTime.Now < dtSnooze) return;
            var wc = new WebClient();
            var sCurrent = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Starting with the current version makes a failed download compare equal, so no
            // dialog appears.
            var sLatest = sCurrent;
            try {
                sLatest = wc.DownloadString("http://www.update-host.example/wp-content/uploads/version.txt");
            }
            catch {
            }

            if (!sLatest.Equals(sCurrent))
                if (!sLatest.Equals(Settings.Default.sIgnoreUpdateVersion))
                    Dispatcher.Invoke(() =>
                    {
                        WindowState = WindowState.Normal;
                        Show();
                        new gui.CheckUpdate {
                            sLatest = sLatest,
                            tbAvailable = {
                                Text = sLatest
                            },
                            tbInstalled = {
                                Text = "Installed: " + sCurrent
                            },
                            Owner = this,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        }.ShowDialog();
                    });
        }

        /// <summary>
        /// Endless background loop. Each second it compares the serialized joLoadedPreset with a
        /// fresh GetCurrentPresetJSON under the loaded name, enabling bSave only when they differ.
        /// Controls are touched through Dispatcher.Invoke, and an exception in one pass is
        /// swallowed so the loop keeps running.
        /// </summary>
        private void EnableSaveButton()
        {
            while (true)
                try {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    if (joLoadedPreset == null) {
                        Dispatcher.Invoke(() => { bSave.IsEnabled = false; });
                    }
                    else if (joLoadedPreset.ToString() != GetCurrentPresetJSON(sSelectedPresetName).ToString())
                        Dispatcher.Invoke(() => { bSave.IsEnabled = true; });
                    else
                        Dispatcher.Invoke(() => { bSave.IsEnabled = false; });
                }
                catch {
                }
        }

        /// <summary>
        /// Builds a RuleSpec from one rule's JSON and inserts it at iPos, or appends when iPos is
        /// negative. The required fields are cast directly, so a missing one throws to the caller.
        /// Each group of optional fields has its own try; when one read in a group fails, the rest
        /// of that group keeps its current values. The rule always takes the global controller,
        /// output interface, channel and mute state, not values from the JSON.
        /// </summary>
        private void AddRuleFromJSON(JObject joRule, int iPos = -1)
        {
            // An unknown move name keeps the controller's first move; otherwise the last move
            // whose sDesc matches wins.
            var m = cGlobalController.mMoves[0];
            var sMove = (string) joRule.SelectToken("Move");
            foreach (var mm in cGlobalController.mMoves)
                if (mm.sDesc == sMove)
                    m = mm;
            // An unknown curve name falls back to the first entry in Curves.lCurves.
            var c = Curves.lCurves[0];
            var sCurve = (string) joRule.SelectToken("ResponseCurve");
            foreach (var cc in Curves.lCurves)
                if (cc.sDesc == sCurve)
                    c = cc;
            RuleSpec rs = new RuleSpec {
                cController = cGlobalController,
                bGlobalMute = tbGlobalMute.IsChecked == true,
                mMove = m,
                sRuleName = (string) joRule.SelectToken("Name"),
                miMidiInterface = miGlobalMidiInterface,
                iMidiChannel = iGlobalMidiChannel,
                sMidiCCDesc = (string) joRule.SelectToken("Send"),
                oCCBar = (int) joRule.SelectToken("Orientation") == 0
                    ? Orientation.Horizontal
                    : Orientation.Vertical,
                dMotionRangeMin = (double) joRule.SelectToken("MotionRangeMin"),
                dMotionRangeMax = (double) joRule.SelectToken("MotionRangeMax"),
                bRangeInvert = (bool) joRule.SelectToken("RangeInvert"),
                cRangeCurve = c,
                dCCRangeMin = (double) joRule.SelectToken("CCRangeMin"),
                dCCRangeMax = (double) joRule.SelectToken("CCRangeMax"),
                iSmoothing = (int) joRule.SelectToken("Smoothing")
            };
            // Mute and Solo are read together: when Mute is present but Solo is not, Mute is kept
            // and Solo stays at its default.
            try {
                rs.bMute = (bool) joRule.SelectToken("Mute");
                rs.bSolo = (bool) joRule.SelectToken("Solo");
            }
            catch {
            }

            try {
                rs.bRestOnNoHands = (bool) joRule.SelectToken("RestOnNoHands");
                rs.dNoHandsMotionValue = (double) joRule.SelectToken("NoHandsMotionValue");
                rs.iNoHandsSmoothing = (int) joRule.SelectToken("NoHandsSmoothing");
            }
            catch {
            }

            // When any of the three rest flags cannot be read, resting when out of range is
            // switched off. The muted and conditions-not-met cases then copy bRestOnNoHands, which
            // was read just above or left at its default.
            try {
                rs.bRestOnOutOfRange = (bool) joRule.SelectToken("RestOnOutOfRange");
                rs.bRestOnRuleMuted = (bool) joRule.SelectToken("RestOnRuleMuted");
                rs.bRestOnConditionsNotMet = (bool) joRule.SelectToken("RestOnConditionsNotMet");
            }
            catch {
                rs.bRestOnOutOfRange = false;
                rs.bRestOnRuleMuted = rs.bRestOnNoHands;
                rs.bRestOnConditionsNotMet = rs.bRestOnNoHands;
            }

            try {
                rs.bStickyPickup = (bool) joRule.SelectToken("StickyPickup");
            }
            catch {
                rs.bStickyPickup = false;
            }

            try {
                rs.iResumeSmoothing = (int) joRule.SelectToken("ResumeSmoothing");
            }
            catch {
                rs.iResumeSmoothing = 0;
            }

            try {
                rs.b14Bit = (bool) joRule.SelectToken("14Bit");
            }
            catch {
                rs.b14Bit = false;
            }

            try {
                rs.dNoBendPercent = (double) joRule.SelectToken("NoBend");
            }
            catch {
                rs.dNoBendPercent = 0;
            }

            // An input name not in the list falls back to GetDefaultMidiInInterface. If an earlier
            // field in this group fails, the rule keeps the input interface it was created with.
            try {
                rs.iMidiInChannel = (int) joRule.SelectToken("InChannel");
                rs.bMotionNotesOff = (bool) joRule.SelectToken("MotionNotesOff");
                rs.bResendNotes = (bool) joRule.SelectToken("ResendNotes");
                rs.bNoteOffBeforeResend = (bool) joRule.SelectToken("NoteOffBeforeResend");
                var sInInterface = (string) joRule.SelectToken("InInterface");
                var mi0 = GetDefaultMidiInInterface();
                foreach (var mii in MidiInInterfaceCollection)
                    if (mii.sName == sInInterface)
                        mi0 = mii;
                rs.miMidiInInterface = mi0;
            }
            catch {
            }

            try {
                rs.bRangeInvertOnOtherHand = (bool) joRule.SelectToken("RangeInvertOnOtherHand");
            }
            catch {
                rs.bRangeInvertOnOtherHand = false;
            }

            // Each articulation entry is parsed on its own, so one malformed entry is dropped
            // without losing the others.
            var jaArts = (JArray) joRule["Articulations"];
            if (jaArts != null) {
                foreach (JObject rr in jaArts)
                    try {
                        var ra = new RuleArticulation {
                            sName = (string) rr.SelectToken("Name"),
                            sCCorKeyName = (string) rr.SelectToken("CCorKeyName"),
                            iCCorKeyNum = (int) rr.SelectToken("CCorKeyNum"),
                            bIsKS = (bool) rr.SelectToken("IsKS"),
                            sSendValueName = (string) rr.SelectToken("SendValueName"),
                            iSendValue = (int) rr.SelectToken("SendValue")
                        };
                        rs.RuleArticulationCollection.Add(ra);
                    }
                    catch {
                    }
            }

            // Automation entries carry only control names here; RuleLineLoaded resolves them to
            // controls when the rule row is loaded.
            var jaAuto = (JArray) joRule["Automations"];
            if (jaAuto != null) {
                foreach (JObject rr in jaAuto)
                    try {
                        var am = new AutoMapping {
                            sControlName = (string) rr.SelectToken("ControlName"),
                            sCCorKeyName = (string) rr.SelectToken("CCorKeyName"),
                            iCCorKeyNum = (int) rr.SelectToken("CCorKeyNum"),
                            bIsKS = (bool) rr.SelectToken("IsKS"),
                            bIsMin = (bool) rr.SelectToken("IsMin")
                        };
                        rs.AutoMappingCollection.Add(am);
                    }
                    catch {
                    }
            }

            try {
                rs.bFirstMatchOnly = (bool) joRule.SelectToken("FirstMatchOnly");
            }
            catch {
            }

            // Conditions resolve their move by description on the global controller, like the
            // rule's own move. Each keeps a back-reference to the rule so DeleteCondition_Click
            // can find its parent.
            var jaConds = (JArray) joRule["Conditions"];
            if (jaConds != null)
                foreach (JObject rr in jaConds)
                    try {
                        var mc = cGlobalController.mMoves[0];
                        var smc = (string) rr.SelectToken("Move");
                        foreach (var mmc in cGlobalController.mMoves)
                            if (mmc.sDesc == smc)
                                mc = mmc;
                        RuleCondition rc = new RuleCondition {
                            cController = cGlobalController,
                            mMove = mc,
                            dMotionRangeMin = (double) rr.SelectToken("MotionRangeMin"),
                            dMotionRangeMax = (double) rr.SelectToken("MotionRangeMax"),
                            rsParent = rs
                        };
                        rs.RuleConditionCollection.Add(rc);
                    }
                    catch {
                    }

            // A negative position appends.
            if (iPos < 0)
                RuleSpecCollection.Add(rs);
            else
                try {
                    RuleSpecCollection.Insert(iPos, rs);
                }
                catch (IndexOutOfRangeException) {
                    // try graceful recovery
                    RuleSpecCollection.Add(rs);
                }

            // All rules are unsubscribed before any is resubscribed, so every rule, including the
            // new one, is resubscribed in current collection order. HonourSolos then applies a
            // soloed new rule to the rest.
            foreach (var r in RuleSpecCollection) r.unsubscribeMotion();
            foreach (var r in RuleSpecCollection) r.subscribeMotion();
            HonourSolos();
        }

        /// <summary>
        /// Left click toggles between a shown, focused window and a minimized, hidden one; other
        /// buttons are left to the tray icon's context menu.
        /// </summary>
        private void notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                if (WindowState == WindowState.Minimized) {
                    Show();
                    Activate();
                    WindowState = WindowState.Normal;
                }
                else {
                    WindowState = WindowState.Minimized;
                    Hide();
                }
        }

        private void notifyIcon_Restore(object sender, EventArgs e)
        {
            WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// CheckOnClick is off for these items, so the handler flips the check itself and mirrors
        /// it into Settings. The value reaches disk at the next Settings.Default.Save, at the
        /// latest when the window closes.
        /// </summary>
        private void notifyIcon_ClickStartMinimized(object sender, EventArgs e)
        {
            var tsmi = (System.Windows.Forms.ToolStripMenuItem) sender;
            tsmi.Checked = !tsmi.Checked;
            Settings.Default.bStartMinimized = tsmi.Checked;
        }

        private void notifyIcon_ClickMinimizeToTray(object sender, EventArgs e)
        {
            var tsmi = (System.Windows.Forms.ToolStripMenuItem) sender;
            tsmi.Checked = !tsmi.Checked;
            Settings.Default.bMinimizeToTray = tsmi.Checked;
        }

        /// <summary>
        /// Set by the tray Quit item, so RulesWindow_Closing really closes instead of minimizing to
        /// the tray.
        /// </summary>
        private bool _bQuitCameFromTray;

        private void notifyIcon_ClickQuit(object sender, EventArgs e)
        {
            _bQuitCameFromTray = true;
            Close();
        }

        /// <summary>
        /// MIDI input handlers are detached while the modal calibration dialog is open and
        /// reattached after it closes, so incoming MIDI cannot fire automations or preset switches
        /// meanwhile.
        /// </summary>
        private void settings_Click(object sender, RoutedEventArgs e)
        {
            LeapCal lc = new LeapCal((ControllerLeap) cGlobalController) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DataContext = this
            };
            DoNotGetMidiEvents();
            lc.ShowDialog();
            GetMidiEvents();
        }

        private void flip_Click(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext is the RuleSpec of the clicked row; its bar orientation is
            // toggled.
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            if (rs.oCCBar == Orientation.Vertical)
                rs.oCCBar = Orientation.Horizontal;
            else
                rs.oCCBar = Orientation.Vertical;
        }

        /// <summary>
        /// The same detach and reattach of MIDI handlers surrounds the articulation dialog.
        /// Afterwards, entries still without a CC or key number (negative) are removed; ToList
        /// copies them first so removal does not disturb the enumeration.
        /// </summary>
        private void editart_Click(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            gui.ARStack uiArticulations = new gui.ARStack(this, rs) {
                DataContext = rs.RuleArticulationCollection,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            DoNotGetMidiEvents();
            uiArticulations.ShowDialog();
            rs.RuleArticulationCollection.Where(a => a.iCCorKeyNum < 0).ToList()
                .ForEach(a => rs.RuleArticulationCollection.Remove(a));
            GetMidiEvents();
        }

        /// <summary>
        /// Before the mapping dialog opens, the current preset gets an entry at the top if none
        /// exists, so it can be assigned directly. Afterwards, entries with no name or a negative
        /// number are dropped and the rest are saved.
        /// </summary>
        private void editPresetMappings_Click(object sender, RoutedEventArgs e)
        {
            gui.PresetSwitches pm = new gui.PresetSwitches(this) {
                DataContext = this,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var foundPreset = false;
            if (cbPresets.Text != null && cbPresets.Text != "")
                foreach (var pme in PresetMappingCollection)
                    if (pme.sName.Equals(cbPresets.Text)) {
                        foundPreset = true;
                        break;
                    }

            if (!foundPreset && cbPresets.Text != null && cbPresets.Text != "")
                PresetMappingCollection.Insert(0, new PresetMapping {sName = cbPresets.Text});

            DoNotGetMidiEvents();
            pm.ShowDialog();
            PresetMappingCollection.Where(m => m.sName == null || m.sName.Length == 0 || m.iPCorKeyNum < 0).ToList()
                .ForEach(a => PresetMappingCollection.Remove(a));
            try {
                Settings.Default.sPresetMappingCollection = JsonConvert.SerializeObject(PresetMappingCollection);
                Settings.Default.Save();
            }
            catch {
            }

            GetMidiEvents();
        }

        /// <summary>
        /// New rules go to the top and take the global controller, output, channel and mute state.
        /// Their input defaults to GetDefaultMidiInInterface on channel 1.
        /// </summary>
        private void addrule_Click(object sender, RoutedEventArgs e)
        {
            RuleSpecCollection.Insert(0, new RuleSpec {
                cController = cGlobalController,
                bGlobalMute = tbGlobalMute.IsChecked == true,
                sRuleName = "(new rule)",
                miMidiInInterface = GetDefaultMidiInInterface(),
                iMidiInChannel = 1,
                miMidiInterface = miGlobalMidiInterface,
                iMidiChannel = iGlobalMidiChannel
            });
            foreach (var r in RuleSpecCollection) r.unsubscribeMotion();
            foreach (var r in RuleSpecCollection) r.subscribeMotion();
            HonourSolos();
        }

        /// <summary>
        /// Duplicates a rule by round-tripping its JSON through AddRuleFromJSON, placing the copy
        /// directly below the original.
        /// </summary>
        private void duperule_Click(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            AddRuleFromJSON(JObject.Parse(rs.JSON), RuleSpecCollection.IndexOf(rs) + 1);
            foreach (var r in RuleSpecCollection) r.unsubscribeMotion();
            foreach (var r in RuleSpecCollection) r.subscribeMotion();
        }

        /// <summary>
        /// Copies the rule's JSON as plain text, the same format pasterule_Click reads back.
        /// </summary>
        private void copyrule_Click(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            Clipboard.SetDataObject(new DataObject(DataFormats.Text, rs.JSON));
        }

        /// <summary>
        /// Pastes below the clicked rule, or at the top when the sender carries no rule (IndexOf
        /// gives -1, so idx + 1 is 0). Only the keys AddRuleFromJSON reads outside a try are
        /// checked; the optional ones get defaults.
        /// </summary>
        private void pasterule_Click(object sender, RoutedEventArgs e)
        {
            JObject j;
            var idx = -1;
            try {
                idx = RuleSpecCollection.IndexOf((RuleSpec) ((FrameworkElement) sender).DataContext);
            }
            catch {
            }

            try {
                j = JObject.Parse(Clipboard.GetText());
            }
            catch (Exception exc) {
                MessageBox.Show("Could not paste from the clipboard:\n\n" + exc.Message, "Formatting Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!j.ContainsKey("Name") ||
                !j.ContainsKey("Move") ||
                !j.ContainsKey("Send") ||
                !j.ContainsKey("Orientation") ||
                !j.ContainsKey("MotionRangeMin") ||
                !j.ContainsKey("MotionRangeMax") ||
                !j.ContainsKey("RangeInvert") ||
                !j.ContainsKey("ResponseCurve") ||
                !j.ContainsKey("CCRangeMin") ||
                !j.ContainsKey("CCRangeMax") ||
                !j.ContainsKey("Smoothing")) {
                MessageBox.Show(
                    "Could not paste from the clipboard: required properties are missing from the rules. Please paste only rules that were created by copying from the app.",
                    "Missing Rule Properties", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            AddRuleFromJSON(j, idx + 1);
        }

        /// <summary>
        /// The imported rule is inserted at the top only when the dialog returns true.
        /// </summary>
        private void importrule_Click(object sender, RoutedEventArgs e)
        {
            gui.ImportRule ir = new gui.ImportRule(this) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,

                DataContext = this
            };
            var b = ir.ShowDialog();
            if (b == true) AddRuleFromJSON(ir.joRuleToImport, 0);
        }

        /// <summary>
        /// On confirmation, the shared RuleSpec.iMotionVelocity is reset and the rule cleaned up
        /// before removal. Solos are re-evaluated even when the user declines.
        /// </summary>
        private void delete_Click(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            if (MessageBox.Show("Performance rule " + rs.sRuleName + " will be permanently deleted.  Okay?",
                    "Delete Rule?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                RuleSpec.iMotionVelocity = -1;
                rs.Cleanup();
                RuleSpecCollection.Remove(rs);
            }

            HonourSolos();
        }

        /// <summary>
        /// If any rule is soloed, every rule gets bOnlySolos set; otherwise every rule has it
        /// cleared.
        /// </summary>
        private void HonourSolos()
        {
            var someSolos = false;
            foreach (var rs in RuleSpecCollection)
                if (rs.bSolo) {
                    someSolos = true;
                    break;
                }

            foreach (var rs in RuleSpecCollection) rs.bOnlySolos = someSolos;
        }

        private void FindWiimotes()
        {
        }

        /// <summary>
        /// Asks only when there is something to delete.
        /// </summary>
        private void deleteAllRules_Click(object sender, RoutedEventArgs e)
        {
            if (RuleSpecCollection.Count > 0)
                if (MessageBox.Show("ALL current performance rules will be permanently deleted.  Okay?", "Delete ALL Rules?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    EmptyRuleSpecCollection();
        }

        /// <summary>
        /// Each rule is cleaned up, and all bindings in the rule rows' visual tree are cleared so
        /// the controls stop referencing the rules. The list is then detached and dropped and a
        /// collection is forced. A fresh collection, hooked to the change handler through the
        /// setter, is bound to lvRuleSpecs.
        /// </summary>
        public void EmptyRuleSpecCollection()
        {
            foreach (var r in RuleSpecCollection) r.Cleanup();
            foreach (var d in FindVisualChildren<DependencyObject>(lvRuleSpecs)) BindingOperations.ClearAllBindings(d);
            RuleSpecCollection.Clear();
            lvRuleSpecs.ItemsSource = null;
            RuleSpecCollection = null;
            GC.Collect();
            RuleSpecCollection = new ObservableCollection<RuleSpec>();
            lvRuleSpecs.ItemsSource = RuleSpecCollection;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that yields each child before its descendants. Every
        /// child is cast to T, so T must match every element; with DependencyObject, as used here,
        /// all are returned.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj != null)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null)
                        yield return (T) child;
                    foreach (T childOfChild in FindVisualChildren<T>(child)) yield return childOfChild;
                }
        }

        /// <summary>
        /// Runs once the named controls exist. Global automation mappings are reconnected to
        /// controls by name, the tray icon and its menu are built, the update check starts in the
        /// background, and a start-minimized setting is applied again.
        /// </summary>
        private void RulesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ReconnectAutomationMappingsToControls();
            //
            // set up tray icon menu and events
            //
            _notifyIcon = new System.Windows.Forms.NotifyIcon {
                Icon = Properties.Resources.pawicon_GCl_icon,
                Text = "BriroFen"
            };
            _notifyIcon.ContextMenuStrip =
                new System.Windows.Forms.ContextMenuStrip();
            // Menu order is restore, separator, the two checkable preferences, separator, then
            // Quit.
            _notifyIcon.ContextMenuStrip.Items.Add("BriroFen", Properties.Resources.pawicon_GCl_icon.ToBitmap(),
                notifyIcon_Restore);
            _notifyIcon.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            var tsiStartMinimized =
                new System.Windows.Forms.ToolStripMenuItem("Start Minimized", null, notifyIcon_ClickStartMinimized);
            tsiStartMinimized.Tag = "Start Minimized";
            tsiStartMinimized.Checked = Settings.Default.bStartMinimized;
            tsiStartMinimized.CheckOnClick = false;
            _notifyIcon.ContextMenuStrip.Items.Add(tsiStartMinimized);
            var tsiMinimizeToTray =
                new System.Windows.Forms.ToolStripMenuItem("Minimize to Tray when Closed", null,
                    notifyIcon_ClickMinimizeToTray);
            tsiMinimizeToTray.Tag = "Minimize to Tray";
            tsiMinimizeToTray.Checked = Settings.Default.bMinimizeToTray;
            tsiMinimizeToTray.CheckOnClick = false;
            _notifyIcon.ContextMenuStrip.Items.Add(tsiMinimizeToTray);
            _notifyIcon.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _notifyIcon.ContextMenuStrip.Items.Add("Quit", null, notifyIcon_ClickQuit);
            _notifyIcon.MouseClick += notifyIcon_MouseClick;
            _notifyIcon.Visible = true;


            // The update check runs on a background thread and marshals its dialog back to the UI
            // thread itself.
            new Thread(CheckForUpdates) {IsBackground = true}.Start();
            if (Settings.Default.bStartMinimized) {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Controls are looked up by sControlName in the window's namescope. A name that no longer
        /// exists gives a null cControl, which ExecuteAutoMapping's catch absorbs.
        /// </summary>
        private void ReconnectAutomationMappingsToControls()
        {
            if (AutoMappingCollection == null) return;
            foreach (var rs in AutoMappingCollection) rs.cControl = (Control) FindName(rs.sControlName);
        }

        /// <summary>
        /// There are two paths. With minimize-to-tray on and the close not coming from the tray
        /// Quit item, the close is cancelled and the window hidden. Otherwise the user is warned
        /// about unsaved rules; controllers are disconnected, and the pinned preset, window
        /// geometry and presets are saved before the tray icon is removed.
        /// </summary>
        private void RulesWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!_bQuitCameFromTray && Settings.Default.bMinimizeToTray) {
                e.Cancel = true;
                //
                // als we naar de tray minimizen, 1x even een balloonTip geven, en anders niks doen idd
                //
                WindowState = WindowState.Minimized;
                Hide();
                if (_bNotifyOnceOnMinimizeToTray) {
                    _notifyIcon.ShowBalloonTip(750, "BriroFen",
                        "BriroFen is still running.  Right-click the tray icon to quit or change preferences.",
                        System.Windows.Forms.ToolTipIcon.Info);
                    _bNotifyOnceOnMinimizeToTray = false;
                }

                return;
            }

            // Cleared so that a quit cancelled at the unsaved prompt does not make the next close
            // skip the tray path.
            _bQuitCameFromTray = false;
            // Unsaved means the Save button is enabled or no preset is selected; an empty rule
            // list never prompts.
            if (bSave.IsEnabled || cbPresets.SelectedItem == null)
                if (RuleSpecCollection.Count > 0)
                    if (MessageBox.Show("The current performance rules are not saved.  Really quit?",
                            "BriroFen:  Really Quit, Lose Rules?", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No) {
                        e.Cancel = true;
                        return;
                    }

            foreach (var c in ControllerCollection)
                c.Disconnect();
            // The loaded preset name is stored only while pinning is on; otherwise the stored name
            // is cleared.
            Settings.Default.PinnedPreset = bPinPreset ? sSelectedPresetName == null ? "" : sSelectedPresetName : "";
            // Geometry is saved only in the normal state with positive values, the same check the
            // constructor applies on restore.
            if (WindowState == WindowState.Normal)
                if (Width > 0 && Height > 0 && Left > 0 && Top > 0) {
                    Settings.Default.WindowLocation = new Point((int) Left, (int) Top);
                    Settings.Default.WindowSize = new Size((int) Width, (int) Height);
                }

            Settings.Default.Presets = joPresetCollection.ToString();
            Settings.Default.Save();
            try {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            catch {
            }
        }

        /// <summary>
        /// The zoom buttons step the slider by its LargeChange.
        /// </summary>
        private void RulesZoomOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            slZoom.Value -= slZoom.LargeChange;
        }

        private void RulesZoomIn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            slZoom.Value += slZoom.LargeChange;
        }

        private void GraphDraw_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// A double-click resets the zoom to 1.
        /// </summary>
        private void slZoom_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((Slider) sender).Value = 1;
        }

        /// <summary>
        /// Serializes the live state as a preset object: the given name, the global controller's
        /// name, and each rule's own JSON inserted raw in list order. Parsing the result back into
        /// a JObject gives callers a normalized form whose ToString() they compare with stored
        /// presets to detect changes.
        /// </summary>
        private JObject GetCurrentPresetJSON(string sName)
        {
            StringBuilder jsonBld = new StringBuilder();

            using (JsonWriter w = new JsonTextWriter(new StringWriter(jsonBld))) {
                w.Formatting = Newtonsoft.Json.Formatting.Indented;
                w.WriteStartObject();
                w.WritePropertyName("Name");
                w.WriteValue(sName);
                w.WritePropertyName("Controller");
                w.WriteValue(cGlobalController.sName);
                w.WritePropertyName("Rules");
                w.WriteStartArray();
                foreach (var rs in RuleSpecCollection) w.WriteRawValue(rs.JSON);
                w.WriteEnd();
                w.WriteEndObject();
            }

            return JObject.Parse(jsonBld.ToString());
        }

        /// <summary>
        /// Quotes are stripped because preset names are placed inside single-quoted JSONPath
        /// filters elsewhere. Then 2, 3 and so on are appended until the name is unused: with New
        /// Preset and New Preset 2 taken, the result is New Preset 3. The LINQ name query is
        /// re-evaluated at each loop test.
        /// </summary>
        private string UniquePresetName(string sBase)
        {
            // substitute quotes!
            var newPreName = 2;
            var sTrimmed = sBase.Replace("\'", "").Replace("\"", "");
            var trimmedBase = sTrimmed;
            if (joPresetCollection == null) return trimmedBase;
            var presetnamecollection = joPresetCollection["Presets"].Select(p => (string) p["Name"]);
            while (presetnamecollection.Contains(trimmedBase)) {
                trimmedBase = sTrimmed + " " + newPreName;
                newPreName++;
            }

            return trimmedBase;
        }

        /// <summary>
        /// Saves the current rules as a new, uniquely named preset and marks it loaded, so Save
        /// starts disabled. It then selects the preset and makes the combo box editable for a name;
        /// the LostFocus, KeyDown or DropDownOpened handlers commit that rename.
        /// </summary>
        private void addpreset_Click(object sender, RoutedEventArgs e)
        {
            var sTrimmedNoXss = UniquePresetName("New Preset");
            ((JArray) joPresetCollection["Presets"]).Add(GetCurrentPresetJSON(sTrimmedNoXss));
            joLoadedPreset = GetCurrentPresetJSON(sTrimmedNoXss);
            updatePresetList();
            var cb = cbPresets;
            cbPresets.SelectedItem = sTrimmedNoXss;
            if (cb != null && cb.SelectedIndex >= 0) {
                sSelectedPresetName = (string) cb.SelectedItem;
                cb.IsReadOnly = false;
                cb.IsEditable = true;
                cb.Focus();
            }
        }

        /// <summary>
        /// Overwrites the stored preset of the selected name with the live state and refreshes the
        /// snapshot. The selection is set again because updatePresetList clears the list.
        /// </summary>
        private void savepreset_Click(object sender, RoutedEventArgs e)
        {
            var cb = cbPresets;
            if (cb != null && cb.SelectedIndex >= 0) {
                sSelectedPresetName = (string) cb.SelectedItem;
                joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]")
                    .Replace(GetCurrentPresetJSON(sSelectedPresetName));
                joLoadedPreset = GetCurrentPresetJSON(sSelectedPresetName);
                updatePresetList();
                cb.SelectedItem = sSelectedPresetName;
                bSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// After removal the selection and loaded snapshot are cleared, so EnableSaveButton keeps
        /// Save disabled and closing with rules present warns that they are unsaved.
        /// </summary>
        private void deletepreset_Click(object sender, RoutedEventArgs e)
        {
            var cb = cbPresets;
            if (cb != null && cb.SelectedIndex >= 0) {
                sSelectedPresetName = (string) cb.SelectedItem;
                if (MessageBox.Show("Performance preset " + sSelectedPresetName + " will be permanently deleted.  Okay?",
                        "Delete Preset?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                    joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]").Remove();
                    updatePresetList();
                    cb.SelectedIndex = -1;
                    joLoadedPreset = null;
                    sSelectedPresetName = null;
                }
            }
        }

        /// <summary>
        /// Warns about unsaved changes first, because committing a rename calls
        /// cbPresets_SelectionChanged, which can reload the stored preset. It then makes the combo
        /// box editable for typing the new name.
        /// </summary>
        private void rename_Click(object sender, RoutedEventArgs e)
        {
            var cb = cbPresets;
            if (bSave.IsEnabled || cbPresets.SelectedItem == null)
                if (RuleSpecCollection.Count > 0)
                    if (MessageBox.Show("The current performance rules are not saved.  Really reload and rename " +
                                        sSelectedPresetName + "?", "Really Rename/Reload, Lose Rules?",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

            if (cb != null && cb.SelectedIndex >= 0) {
                sSelectedPresetName = (string) cb.SelectedItem;
                cb.IsReadOnly = false;
                cb.IsEditable = true;
                cb.Focus();
            }
        }

        /// <summary>
        /// Commits a rename when the editable text box loses focus. A changed name is made unique
        /// and written into the stored preset, and preset mappings using the old name are renamed
        /// and saved; joLoadedPreset then points at the stored node itself. Calling
        /// cbPresets_SelectionChanged with null skips its editing and same-name early returns. On
        /// any exception, editing ends and the list is rebuilt.
        /// </summary>
        private void cbPreset_LostFocus(object sender, RoutedEventArgs e)
        {
            try {
                if (sender.GetType() == typeof(ComboBox)) {
                    var myCbPre = (ComboBox) sender;
                    if (e.OriginalSource.GetType() == typeof(System.Windows.Controls.TextBox) &&
                        myCbPre.IsEditable) {
                        if (myCbPre.Text != sSelectedPresetName) {
                            var sOldName = sSelectedPresetName;
                            var newtrimmed = UniquePresetName(myCbPre.Text);
                            // Renames the stored preset in place, found by its old name.
                            joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]")[
                                    "Name"]
                                = newtrimmed;
                            joLoadedPreset = (JObject) joPresetCollection.SelectToken(
                                "$.Presets[?(@.Name == '" + newtrimmed + "')]");
                            sSelectedPresetName = newtrimmed;
                            foreach (var pm in PresetMappingCollection)
                                if (pm.sName != null && pm.sName.Equals(sOldName))
                                    pm.sName = newtrimmed;
                            try {
                                Settings.Default.sPresetMappingCollection =
                                    JsonConvert.SerializeObject(PresetMappingCollection);
                                Settings.Default.Save();
                            }
                            catch {
                            }

                            updatePresetList();
                            myCbPre.SelectedItem = newtrimmed;
                            cbPresets_SelectionChanged(myCbPre, null);
                        }

                        myCbPre.IsEditable = false;
                    }
                }
            }
            catch {
                ((ComboBox) sender).IsEditable = false;
                updatePresetList();
            }
        }

        /// <summary>
        /// Enter commits a rename the same way as losing focus; Escape ends editing, rebuilds the
        /// list and selects the previous name again. Only the combo box named cbPresets is handled.
        /// </summary>
        private void cbPreset_KeyDown(object sender, KeyEventArgs e)
        {
            try {
                if (sender.GetType() == typeof(ComboBox)) {
                    var myCbPre = (ComboBox) sender;
                    if (myCbPre.Name != "cbPresets") return;
                    if (e.Key == Key.Return) {
                        if (myCbPre.IsEditable) {
                            // accept new name
                            if (myCbPre.Text != sSelectedPresetName) {
                                var sOldName = sSelectedPresetName;
                                var newtrimmed = UniquePresetName(myCbPre.Text);
                                joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]")[
                                        "Name"]
                                    = newtrimmed;
                                joLoadedPreset = (JObject) joPresetCollection.SelectToken(
                                    "$.Presets[?(@.Name == '" + newtrimmed + "')]");
                                sSelectedPresetName = newtrimmed;
                                updatePresetList();
                                myCbPre.SelectedItem = newtrimmed;
                                cbPresets_SelectionChanged(myCbPre, null);
                                foreach (var pm in PresetMappingCollection)
                                    if (pm.sName != null && pm.sName.Equals(sOldName))
                                        pm.sName = newtrimmed;
                                try {
                                    Settings.Default.sPresetMappingCollection =
                                        JsonConvert.SerializeObject(PresetMappingCollection);
                                    Settings.Default.Save();
                                }
                                catch {
                                }
                            }

                            myCbPre.IsEditable = false;
                        }
                    }
                    else if (e.Key == Key.Escape) {
                        myCbPre.IsEditable = false;
                        updatePresetList();
                        myCbPre.SelectedItem = sSelectedPresetName;
                        cbPresets_SelectionChanged(myCbPre, null);
                    }
                }
            }
            catch {
                ((ComboBox) sender).IsEditable = false;
                updatePresetList();
            }
        }

        private void cbPresets_DropDownOpened(object sender, EventArgs e)
        {
            // just to deal with quirk where enter leaves editable state but fails to throw saying [new text] is selected
            var myCbPre = (ComboBox) sender;
            if (myCbPre.Name != "cbPresets") return;
            // Commits the typed name the same way as the Enter path: unique name, stored node
            // renamed, mappings updated and saved, selection refreshed.
            if (myCbPre.IsEditable) {
                if (myCbPre.Text != sSelectedPresetName) {
                    var sOldName = sSelectedPresetName;
                    var newtrimmed = UniquePresetName(myCbPre.Text);
                    joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]")["Name"]
                        = newtrimmed;
                    joLoadedPreset = (JObject) joPresetCollection.SelectToken(
                        "$.Presets[?(@.Name == '" + newtrimmed + "')]");
                    foreach (var pm in PresetMappingCollection)
                        if (pm.sName != null && pm.sName.Equals(sOldName))
                            pm.sName = newtrimmed;
                    try {
                        Settings.Default.sPresetMappingCollection =
                            JsonConvert.SerializeObject(PresetMappingCollection);
                        Settings.Default.Save();
                    }
                    catch {
                    }
                    updatePresetList();
                    myCbPre.SelectedItem = newtrimmed;
                    sSelectedPresetName = newtrimmed;
                    cbPresets_SelectionChanged(myCbPre, null);
                }

                myCbPre.IsEditable = false;
            }
        }

        /// <summary>
        /// Central preset loader, also called with e == null by the rename code. While editing, a
        /// real selection event only disables the buttons, and no selection disables them too.
        /// Reselecting the loaded name only enables Rename, Export and Delete. Otherwise a user
        /// choice, or an automated one when warnings are wanted, asks before discarding unsaved
        /// rules. The preset is rebuilt only when its stored JSON differs from the live state or it
        /// is - Blank -; either way it becomes the loaded preset with Save disabled.
        /// </summary>
        private void cbPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //
            // changing name in selected item field will throw a selection change event but the selected item name is the old name
            //
            var cb = cbPresets;

            if (cb.IsEditable && (e != null)) {
                bSave.IsEnabled = bRename.IsEnabled = bExport.IsEnabled = bDelete.IsEnabled = false;
                return;
            }
            else if (cb.SelectedItem == null) {
                bSave.IsEnabled = bRename.IsEnabled = bExport.IsEnabled = bDelete.IsEnabled = false;
                return;
            }
            else if (e != null && ((string) cb.SelectedItem).Equals(sSelectedPresetName)) {
                bRename.IsEnabled = bExport.IsEnabled = bDelete.IsEnabled = true;
                return;
            }
            else if (!bAutomatedPresetChange || bAutoPresetChangeNoWarning == false) {
                if (bSave.IsEnabled || cbPresets.SelectedItem == null)
                    if (RuleSpecCollection.Count > 0)
                        if (MessageBox.Show("The current performance rules are not saved.  Really load " +
                                            (string) cb.SelectedItem + "?", "Load Preset, Lose Rules?",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                            // Restoring the old selection raises this handler again; with the old
                            // name selected it takes the same-name branch and returns.
                            cb.SelectedItem = sSelectedPresetName;
                            return;
                        }
            }

            try {
                if (cb.SelectedItem != null) {
                    if (((JObject) joPresetCollection.SelectToken(
                             "$.Presets[?(@.Name == '" + cb.SelectedItem + "')]"))
                        .ToString() != GetCurrentPresetJSON((string) cb.SelectedItem).ToString() ||
                        (string) cb.SelectedItem == "- Blank -") { // no reload necessary unless modified by user

                        //
                        // remove and clean up existing rules
                        //
                        foreach (var r in RuleSpecCollection)
                            r.Cleanup();
                        EmptyRuleSpecCollection();

                        //
                        // controller
                        //
                        var c = cGlobalController;
                        // The preset's controller is chosen by name. If none matches, the current
                        // global controller stays, and the setter runs only on an actual change.
                        var sController = (string) joPresetCollection.SelectToken(
                            "$.Presets[?(@.Name == '" + cb.SelectedItem + "')]")["Controller"];
                        foreach (var cc in ControllerCollection)
                            if (cc.sName == sController)
                                c = cc;
                        if (c != cGlobalController)
                            cGlobalController = c;

                        //
                        // rule specs
                        //
                        var jaRules = (JArray) joPresetCollection.SelectToken(
                            "$.Presets[?(@.Name == '" + cb.SelectedItem + "')]")["Rules"];
                        // Rules are appended in stored order, and AddRuleFromJSON resubscribes all
                        // rules after each addition.
                        foreach (JObject rule in jaRules)
                            AddRuleFromJSON(rule);
                        sSelectedPresetName = (string) cb.SelectedItem;
                        // The stored preset is replaced with the rebuilt state, so defaults filled
                        // in by AddRuleFromJSON become part of the stored JSON and the next
                        // comparison matches.
                        joPresetCollection.SelectToken("$.Presets[?(@.Name == '" + sSelectedPresetName + "')]")
                            .Replace(GetCurrentPresetJSON(sSelectedPresetName));
                        joLoadedPreset = GetCurrentPresetJSON(sSelectedPresetName);
                    }
                    else { // an unchanged preset is recorded as the chosen one all the same
                        sSelectedPresetName = (string) cb.SelectedItem;
                        joLoadedPreset = GetCurrentPresetJSON(sSelectedPresetName);
                    }

                    bSave.IsEnabled = false;
                    bRename.IsEnabled = bExport.IsEnabled = bDelete.IsEnabled = true;
                }
            }
            catch (Exception exc) {
                // Any error while loading is reported with the preset name; rules already added
                // stay in the list.
                MessageBox.Show("Could not load " + cb.SelectedItem + "\n\n" + exc.Message,
                    "Unexpected Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void RulesWindow_Closed(object sender, EventArgs e)
        {
            // Stops every input and closes every output before ending the process with the current
            // exit code.
            foreach (var mii in MidiInInterfaceCollection) mii.Stop();
            foreach (var mi in MidiInterfaceCollection) mi.Close();
            System.Environment.Exit(System.Environment.ExitCode);
        }

        private void exportpreset_Click(object sender, RoutedEventArgs e)
        {
            // Copies the loaded snapshot, indented, to the clipboard. Export is enabled only once
            // a preset has been loaded.
            Clipboard.SetDataObject(new DataObject(DataFormats.Text,
                joLoadedPreset.ToString(Newtonsoft.Json.Formatting.Indented)));
        }

        /// <summary>
        /// Imports a preset from clipboard text. The object needs Name, Controller and Rules, and
        /// every rule needs Controller plus the keys AddRuleFromJSON reads directly. After the
        /// unsaved-rules prompt, the name is made unique and the preset added; selecting it loads
        /// it through cbPresets_SelectionChanged.
        /// </summary>
        private void importpreset_Click(object sender, RoutedEventArgs e)
        {
            JObject j;
            string sUniqueName;
            try {
                j = JObject.Parse(Clipboard.GetText());
            }
            catch (Exception exc) {
                MessageBox.Show("Could not import from the clipboard - is it really a BriroFen preset?\n\n" + exc.Message,
                    "Formatting Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!j.ContainsKey("Name") ||
                !j.ContainsKey("Controller") ||
                !j.ContainsKey("Rules")) {
                MessageBox.Show(
                    "Could not import from the clipboard: required properties are missing. Please paste only presets that were created by exporting from the app.",
                    "Missing Properties", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A single rule missing a key rejects the whole import.
            foreach (JObject r in (JArray) j["Rules"])
                if (!r.ContainsKey("Name") ||
                    !r.ContainsKey("Controller") ||
                    !r.ContainsKey("Move") ||
                    !r.ContainsKey("Send") ||
                    !r.ContainsKey("Orientation") ||
                    !r.ContainsKey("MotionRangeMin") ||
                    !r.ContainsKey("MotionRangeMax") ||
                    !r.ContainsKey("RangeInvert") ||
                    !r.ContainsKey("ResponseCurve") ||
                    !r.ContainsKey("CCRangeMin") ||
                    !r.ContainsKey("CCRangeMax") ||
                    !r.ContainsKey("Smoothing")) {
                    MessageBox.Show(
                        "Could not import from the clipboard: required properties are missing from the rules. Please paste only presets that were created by exporting from the app.",
                        "Missing Rule Properties", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

            if (bSave.IsEnabled || cbPresets.SelectedItem == null)
                if (RuleSpecCollection.Count > 0)
                    if (MessageBox.Show("The current performance rules are not saved.  Really paste and load " +
                                        j["Name"].ToString() + "?",
                            "Really Paste/Load, Lose Rules?", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No)
                        return;

            sUniqueName = UniquePresetName(j["Name"].ToString());
            j["Name"] = sUniqueName;
            ((JArray) joPresetCollection["Presets"]).Add(j);
            updatePresetList();
            cbPresets.SelectedItem = sUniqueName;
            sSelectedPresetName = sUniqueName;
        }

        /// <summary>
        /// The collection amCurrentAutoMapping belongs to, either the window-wide
        /// AutoMappingCollection or one rule's, so MidiAutomateClosed removes an unassigned mapping
        /// from the right place.
        /// </summary>
        private ObservableCollection<AutoMapping> amColl;
        /// <summary>
        /// Mapping shown in the automation popup; the MIDI handlers fill it in while its
        /// bIsMidiLearning is set.
        /// </summary>
        private AutoMapping amCurrentAutoMapping = new AutoMapping();

        //
        // handle track rule Mute/Solo click
        //
        private void tbMute_Checked(object sender, RoutedEventArgs e)
        {
            // The Mute and Solo toggles act on the RuleSpec bound to their row.
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            rs.bMute = true;
        }

        private void tbMute_Unchecked(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            rs.bMute = false;
        }

        private void tbSolo_Checked(object sender, RoutedEventArgs e)
        {
            // A solo change re-evaluates bOnlySolos for all rules.
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            rs.bSolo = true;
            HonourSolos();
        }

        private void tbSolo_Unchecked(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((FrameworkElement) sender).DataContext;
            rs.bSolo = false;
            HonourSolos();
        }

        private void tbGlobalMute_Checked(object sender, RoutedEventArgs e)
        {
            // Global mute is applied to each rule individually; rules created later copy
            // tbGlobalMute when they are built.
            foreach (var rs in RuleSpecCollection) rs.bGlobalMute = true;
        }

        private void tbGlobalMute_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var rs in RuleSpecCollection) rs.bGlobalMute = false;
        }

        //
        // Handle window resize: scale down at smaller window width
        //
        private void RulesWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The scale falls linearly below fMinWidth. At 855 px, (950 - 855) / 950 = 0.1, times
            // 1.05 gives 0.105, so the scale is 0.895; the clamp keeps it between 0 and 1. The
            // transform is written only when the value changes.
            var fScale = 1.0f;
            if (e.NewSize.Width < fMinWidth)
                fScale = Helpers.Clamp(
                    1.0f - (fMinWidth - (float) e.NewSize.Width) / fMinWidth *
                    (1.0f - fMinScale), 0.0f, 1.0f);
            if (((ScaleTransform) grMainWindow.LayoutTransform).ScaleX != fScale) {
                ((ScaleTransform) grMainWindow.LayoutTransform).ScaleX = fScale;
                ((ScaleTransform) grMainWindow.LayoutTransform).ScaleY = fScale;
            }

            //
            // store window size (and while we're at it store position here for lazy move/close/size code)
            //
            if (WindowState == WindowState.Normal)
                if (Width > 0 && Height > 0 && Left > 0 && Top > 0) {
                    Settings.Default.WindowLocation = new Point((int) Left, (int) Top);
                    Settings.Default.WindowSize = new Size((int) Width, (int) Height);
                }
        }

        private void RulesWindow_LocationChanged(object sender, EventArgs e)
        {
            //
            // store window position
            //
            if (WindowState == WindowState.Normal)
                if (Width > 0 && Height > 0 && Left > 0 && Top > 0) {
                    Settings.Default.WindowLocation = new Point((int) Left, (int) Top);
                    Settings.Default.WindowSize = new Size((int) Width, (int) Height);
                }
        }

        //
        // handle click on preset pin
        //
        private void PinPreset_Click(object sender, RoutedEventArgs e)
        {
            PinPreset(!bPinPreset);
        }

        /// <summary>
        /// Shared brushes for the preset pin, keep-on-top and thru buttons, parsed once.
        /// </summary>
        static SolidColorBrush scbPinnedFore
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#ff000000");

        static SolidColorBrush scbUnpinnedFore = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF646EA0");

        static SolidColorBrush scbPinnedBack
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#ffffc0cb");

        static SolidColorBrush scbUnpinnedBack = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF333333");

        static SolidColorBrush scbSmartThruBack
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#ffffc0cb");

        static SolidColorBrush scbSmartThruFore
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF000000");

        static SolidColorBrush scbThruBack
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#ffffc0cb");

        static SolidColorBrush scbThruFore
            = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF000000");

        static SolidColorBrush scbNoThruBack = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF333333");

        static SolidColorBrush scbNoThruFore = (SolidColorBrush) new BrushConverter().ConvertFrom("#FF646EA0");

        /// <summary>
        /// Applies the pin state, recolours the pin button and saves the choice.
        /// </summary>
        private void PinPreset(bool bPin)
        {
            bPinPreset = bPin;
            if (bPin) {
                butPinPreset.Foreground = scbPinnedFore;
                butPinPreset.Background = scbPinnedBack;
            }
            else {
                butPinPreset.Foreground = scbUnpinnedFore;
                butPinPreset.Background = scbUnpinnedBack;
            }

            Settings.Default.PinPreset = bPin;
            Settings.Default.Save();
        }

        //
        // handle pin button click
        //
        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            KeepOnTop(!Topmost);
        }

        /// <summary>
        /// Sets Topmost, recolours bPin and saves the choice.
        /// </summary>
        private void KeepOnTop(bool bKeep)
        {
            Topmost = bKeep;
            if (bKeep) {
                bPin.Foreground = scbPinnedFore;
                bPin.Background = scbPinnedBack;
            }
            else {
                bPin.Foreground = scbUnpinnedFore;
                bPin.Background = scbUnpinnedBack;
            }

            Settings.Default.Topmost = bKeep;
            Settings.Default.Save();
        }

        //
        // handle thru button click
        //
        private void Thru_Click(object sender, RoutedEventArgs e)
        {
            // Cycles the thru mode 0, 1, 2 and back to 0 through the modulo in SetThru.
            SetThru(iThru + 1);
        }

        /// <summary>
        /// Thru mode read by the MIDI handlers. 0 forwards nothing and 1 forwards every event on
        /// the input channel. 2 withholds events a rule or preset mapping uses: notes when a rule
        /// has iMidiCCNum -5, a CC that a rule sends, a mapped program, or pitch bend or aftertouch
        /// a rule claims.
        /// </summary>
        public int iThru = 0;

        private void SetThru(int iNew)
        {
            // The modulo keeps a stored value or iThru + 1 within 0 to 2. Mode 2 swaps the
            // piThruAll indicator for piThruFilter.
            iThru = iNew % 3;
            if (iThru == 0) {
                butThru.Background = scbNoThruBack;
                butThru.Foreground = scbNoThruFore;
                piThruAll.Visibility = Visibility.Visible;
                piThruFilter.Visibility = Visibility.Collapsed;
            }

            if (iThru == 1) {
                butThru.Background = scbThruBack;
                butThru.Foreground = scbThruFore;
                piThruAll.Visibility = Visibility.Visible;
                piThruFilter.Visibility = Visibility.Collapsed;
            }

            if (iThru == 2) {
                butThru.Background = scbSmartThruBack;
                butThru.Foreground = scbSmartThruFore;
                piThruAll.Visibility = Visibility.Collapsed;
                piThruFilter.Visibility = Visibility.Visible;
            }

            Settings.Default.Thru = iThru;
            Settings.Default.Save();
        }

        //
        // Midi In Output Events
        //
        private void GetMidiEvents()
        {
            // Subscribes the four handlers to the selected input, or to every real input when Omni
            // (-2) is selected, and asks each to start. Devices that fail to start are gathered
            // into one snackbar warning, each device number at most once until dWarnedReMidiOpen
            // is cleared.
            var sNotStarted = "";
            foreach (var mii in MidiInInterfaceCollection) {
                if (mii.iDeviceNum < 0) continue; // ignore - none or invalid
                if (mii.iDeviceNum != _globalMidiInInterface.iDeviceNum && _globalMidiInInterface.iDeviceNum != -2)
                    continue; // for other than selected interface do nothing

                mii.MidiNoteEvent += HandleMidiNoteEvent;
                mii.MidiCCEvent += HandleMidiCCEvent;
                mii.MidiProgChgEvent += HandleMidiProgChgEvent;
                mii.MidiOtherEvent += HandleMidiOtherEvent;
                if (mii.StartOrStopIfSubscribedOrNot() != 0) {
                    if (!dWarnedReMidiOpen.ContainsKey(mii.iDeviceNum)) {
                        if (!sNotStarted.Equals("")) sNotStarted += ", ";
                        sNotStarted += mii.sName;
                        dWarnedReMidiOpen.Add(mii.iDeviceNum, true);
                    }
                }
            }

            if (!sNotStarted.Equals(""))
                MainSnack.MessageQueue.Enqueue("Unable to open MIDI input " + sNotStarted +
                                               ".  Are other programs using MIDI?  Automation may not function as expected.",
                    null,
                    null, null, false, false, TimeSpan.FromSeconds(6.0));
        }

        /// <summary>
        /// Detaches the handlers from every real input, not only the selected one, then calls
        /// StartOrStopIfSubscribedOrNot on each. It is the counterpart used around modal dialogs
        /// and when the input changes.
        /// </summary>
        private void DoNotGetMidiEvents()
        {
            foreach (var mii in MidiInInterfaceCollection) {
                if (mii.iDeviceNum < 0) continue; // ignore - none or invalid
                mii.MidiNoteEvent -= HandleMidiNoteEvent;
                mii.MidiCCEvent -= HandleMidiCCEvent;
                mii.MidiProgChgEvent -= HandleMidiProgChgEvent;
                mii.MidiOtherEvent -= HandleMidiOtherEvent;
                mii.StartOrStopIfSubscribedOrNot();
            }
        }

        //
        // Midi Automation
        //
        private void ExecuteAutoMapping(AutoMapping am, int iValue)
        {
            // Maps a 0 to 127 MIDI value onto the control. A ToggleButton is checked from 64 up. A
            // Slider gets Minimum + (Maximum - Minimum) * value / 127, so a 0 to 10 slider at
            // value 64 becomes about 5.04. A RangeSlider moves its lower or upper thumb depending
            // on bIsMin. A null control throws and the catch ignores it.
            try {
                if (am.cControl.GetType() == typeof(ToggleButton))
                    ((ToggleButton) am.cControl).IsChecked = iValue >= 64;
                else if (am.cControl.GetType() == typeof(Slider))
                    ((Slider) am.cControl).Value = ((Slider) am.cControl).Minimum +
                                                   (((Slider) am.cControl).Maximum - ((Slider) am.cControl).Minimum) *
                                                   iValue / 127.0;
                else if (am.cControl.GetType() == typeof(RangeSlider) && am.bIsMin)
                    ((RangeSlider) am.cControl).LowerValue = ((RangeSlider) am.cControl).Minimum +
                                                             (((RangeSlider) am.cControl).Maximum -
                                                              ((RangeSlider) am.cControl).Minimum) * iValue / 127.0;
                else if (am.cControl.GetType() == typeof(RangeSlider) && !am.bIsMin)
                    ((RangeSlider) am.cControl).UpperValue = ((RangeSlider) am.cControl).Minimum +
                                                             (((RangeSlider) am.cControl).Maximum -
                                                              ((RangeSlider) am.cControl).Minimum) * iValue / 127.0;
            }
            catch {
            }
        }

        //
        // Note On/Off/Velocity
        //
        private void HandleMidiNoteEvent(object sender, MidiNoteEventArgs e)
        {
            // Runs on the MIDI input thread. Events outside the global input channel are dropped:
            // the setting is 1-based and e.Channel 0-based, so setting 1 accepts channel 0.
            if (e.Channel != (iGlobalMidiInChannel - 1)) return;
            // In learn mode the note becomes the popup mapping's key and the event goes no
            // further, not even to thru.
            if (amCurrentAutoMapping != null && amCurrentAutoMapping.bIsMidiLearning) {
                amCurrentAutoMapping.bIsKS = true;
                amCurrentAutoMapping.iCCorKeyNum = e.Note;
                amCurrentAutoMapping.sCCorKeyName = MidiNoteName.GetNoteName(e.Note);
                amCurrentAutoMapping.bIsMidiLearning = false;
                return;
            }

            // Key-switch preset mappings fire on note-on. The flag around SelectedValue marks the
            // change as automated for cbPresets_SelectionChanged, which runs synchronously inside
            // Invoke.
            foreach (var pm in PresetMappingCollection)
                if (e.IsOn && pm.bIsKS && pm.iPCorKeyNum == e.Note)
                    cbPresets.Dispatcher.Invoke(() =>
                    {
                        bAutomatedPresetChange = true;
                        cbPresets.SelectedValue = pm.sName;
                        bAutomatedPresetChange = false;
                    });
            // Key automations use the velocity as their value, and only note-on events count.
            if (AutoMappingCollection != null)
                foreach (var am in AutoMappingCollection)
                    if (e.IsOn && am.bIsKS && am.iCCorKeyNum == e.Note)
                        cbPresets.Dispatcher.Invoke(() => { ExecuteAutoMapping(am, e.Velocity); });

            var bCCNecessary = false;
            // A copy of the list: MIDI arrives on its own thread while the UI thread may change the rules.
            foreach (var rs in RuleSpecCollection.ToList()) {
                if (rs.AutoMappingCollection != null)
                    foreach (var am in rs.AutoMappingCollection)
                        if (e.IsOn && am.bIsKS && am.iCCorKeyNum == e.Note)
                            cbPresets.Dispatcher.Invoke(() => { ExecuteAutoMapping(am, e.Velocity); });
                // Any rule with iMidiCCNum -5 makes smart thru withhold notes.
                if (rs.iMidiCCNum == -5)
                    bCCNecessary = true;
            }

            // Forwarded notes go out on the global output channel, e.g. setting 1 sends on channel
            // 0.
            if (iThru == 1 || (iThru == 2 && !bCCNecessary)) {
                miGlobalMidiInterface.outNoteOnOrOff((byte) (iGlobalMidiChannel - 1), (byte) e.Note,
                    e.Velocity, e.IsOn);
            }
        }

        //
        // Control Change
        //
        private void HandleMidiCCEvent(object sender, MidiCCEventArgs e)
        {
            // Same channel filter as for notes.
            if (e.Channel != (iGlobalMidiInChannel - 1)) return;
            // Learn mode records the CC number with a three-digit display name, so CC 7 is shown
            // as CC 007.
            if (amCurrentAutoMapping != null && amCurrentAutoMapping.bIsMidiLearning) {
                amCurrentAutoMapping.bIsKS = false;
                amCurrentAutoMapping.iCCorKeyNum = e.CC;
                amCurrentAutoMapping.sCCorKeyName = "CC " + string.Format("{0:000}", e.CC);
                amCurrentAutoMapping.bIsMidiLearning = false;
                return;
            }

            // Global automations react to every value of their CC. FillGlobalAutomation leaves
            // this collection non-null.
            foreach (var am in AutoMappingCollection)
                if (!am.bIsKS && am.iCCorKeyNum == e.CC)
                    cbPresets.Dispatcher.Invoke(() => { ExecuteAutoMapping(am, e.Value); });

            var bCCNecessary = false;
            foreach (var rs in RuleSpecCollection.ToList()) {
                if (rs.AutoMappingCollection != null)
                    foreach (var am in rs.AutoMappingCollection)
                        if (!am.bIsKS && am.iCCorKeyNum == e.CC)
                            cbPresets.Dispatcher.Invoke(() => { ExecuteAutoMapping(am, e.Value); });
                // Smart thru withholds a CC number that any rule sends itself.
                if (rs.iMidiCCNum == e.CC)
                    bCCNecessary = true;
            }

            if (iThru == 1 || (iThru == 2 && !bCCNecessary))
                miGlobalMidiInterface.outCC((byte) (iGlobalMidiChannel - 1), (byte) e.CC, e.Value, false);
        }

        //
        // Program Change
        //
        private void HandleMidiProgChgEvent(object sender, MidiProgChgEventArgs e)
        {
            if (e.Channel != (iGlobalMidiInChannel - 1)) return;
            if (amCurrentAutoMapping != null && amCurrentAutoMapping.bIsMidiLearning) // no learn for change preset
                return;
            var bFound = false;
            // Every matching program mapping triggers a switch; with several matches the last one
            // wins, since each Invoke completes in turn.
            foreach (var pm in PresetMappingCollection)
                if (!pm.bIsKS && pm.iPCorKeyNum == e.Program) {
                    bFound = true;
                    cbPresets.Dispatcher.Invoke(() =>
                    {
                        bAutomatedPresetChange = true;
                        cbPresets.SelectedValue = pm.sName;
                        bAutomatedPresetChange = false;
                    });
                }

            // Smart thru forwards the program change only when no preset mapping used it.
            if (iThru == 1 || (iThru == 2 && !bFound))
                miGlobalMidiInterface.outProgramChange((byte) (iGlobalMidiChannel - 1), e.Program);
        }

        //
        // Other (pitch bend, aftertouch)
        //
        private void HandleMidiOtherEvent(object sender, MidiOtherEventArgs e)
        {
            if (e.Channel != (iGlobalMidiInChannel - 1)) return;

            // The channel is rewritten: the mask keeps the data bytes and the upper status nibble,
            // and the global output channel replaces the low nibble. Status 0xE2 with output
            // channel 10 becomes 0xE9.
            if (iThru == 1)
                miGlobalMidiInterface.outShort((e.ShortMessage & 0xFFFFF0)
                                               + ((iGlobalMidiChannel - 1) & 0x000f));
            else if (iThru == 2) {
                var bPitchbend = false;
                var bAftertouch = false;
                foreach (var rs in RuleSpecCollection.ToList()) {
                    // Rules with iMidiCCNum -4 set bAftertouch, and -3 or -2 set bPitchbend.
                    if (rs.iMidiCCNum == -4)
                        bAftertouch = true;
                    else if (rs.iMidiCCNum == -3 || rs.iMidiCCNum == -2) bPitchbend = true;
                }

                // 224 (0xE0) is the MIDI pitch-bend status and 208 (0xD0) channel pressure; smart
                // thru drops whichever of them a rule uses.
                if (e.Command == 224 && bPitchbend) // see Midi spec
                    return;
                if (e.Command == 208 && bAftertouch) // see Midi spec
                    return;

                miGlobalMidiInterface.outShort((e.ShortMessage & 0xFFFFF0)
                                               + ((iGlobalMidiChannel - 1) & 0x000f));
            }
        }

        //
        // Midi Automation
        //
        private void MidiAutomateRightClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the automation popup for the right-clicked control. Controls whose DataContext
            // is the window use the global mappings; others use their rule's. An existing mapping
            // for the same control and thumb is reused; otherwise a placeholder with iCCorKeyNum
            // -1 is added, which MidiAutomateClosed removes if nothing is learned.
            var bFound = false;
            RuleSpec rs = null;
            puAuto.PlacementTarget = (Control) sender;
            puAuto.StaysOpen = false;
            if (this == ((Control) sender).DataContext)
                amColl = AutoMappingCollection;
            else {
                rs = (RuleSpec) ((Control) sender).DataContext;
                amColl = rs.AutoMappingCollection;
            }

            var bIsMin = true;
            // For a RangeSlider, the thumb nearer the click is chosen by comparing the click's
            // fraction of the width with LowerValue and UpperValue. A click at 30% with values 0.2
            // and 0.8 picks the lower thumb, and the popup is offset to that side.
            if (sender is RangeSlider) {
                var rsl = (RangeSlider) sender;
                var frac = e.GetPosition((IInputElement) sender).X / rsl.ActualWidth;
                if (Math.Abs(frac - rsl.LowerValue) < Math.Abs(frac - rsl.UpperValue)) {
                    bIsMin = true;
                    puAuto.HorizontalOffset = -90;
                }
                else {
                    bIsMin = false;
                    puAuto.HorizontalOffset = 135;
                }
            }
            else {
                puAuto.HorizontalOffset = 90;
            }

            foreach (var amc in amColl)
                if (amc.cControl == (Control) sender && amc.bIsMin == bIsMin) {
                    amCurrentAutoMapping = amc;
                    bFound = true;
                    break;
                }

            // The new mapping is named from a RangeSlider's Tag or another control's Name;
            // RuleLineLoaded and ReconnectAutomationMappingsToControls look that name up again
            // later.
            if (!bFound) {
                amCurrentAutoMapping = new AutoMapping {
                    sCCorKeyName = "----",
                    iCCorKeyNum = -1,
                    bIsMin = bIsMin,
                    sControlName = sender is RangeSlider ? (string) ((Control) sender).Tag : ((Control)sender).Name,
                    cControl = (Control) sender
                };
                amColl.Add(amCurrentAutoMapping);
            }

            // Row dragging is off while the popup is open; MidiAutomateClosed turns it back on.
            dragManager.ListView = null;
            puAuto.DataContext = amCurrentAutoMapping;
            puAuto.IsOpen = true;
        }

        /// <summary>
        /// Ends learning, drops the mapping if it never got a CC or key, and saves the window-wide
        /// mappings to Settings.
        /// </summary>
        private void MidiAutomateClosed(object sender, EventArgs e)
        {
            amCurrentAutoMapping.bIsMidiLearning = false;
            if (amCurrentAutoMapping.iCCorKeyNum < 0 && amColl != null) amColl.Remove(amCurrentAutoMapping);
            try {
                Settings.Default.sGlobalAutoMappingCollection =
                    JsonConvert.SerializeObject(AutoMappingCollection);
                Settings.Default.Save();
            }
            catch {
            }

            dragManager.ListView = lvRuleSpecs;
        }

        private void MidiAutomateDeleteClick(object sender, RoutedEventArgs e)
        {
            // Marking the mapping unassigned and closing the popup lets MidiAutomateClosed remove
            // it.
            amCurrentAutoMapping.iCCorKeyNum = -1;
            puAuto.IsOpen = false;
        }

        private void ListAutomationClick(object sender, RoutedEventArgs e)
        {
            // Shows the rule's automation list only when it has mappings, with dragging off until
            // MidiAutomateListClosed.
            var rs = (RuleSpec) ((Control) sender).DataContext;
            if (rs.AutoMappingCollection.Count == 0) return;
            dragManager.ListView = null;
            puAutoList.DataContext = rs;
            puAutoList.PlacementTarget = (Control) sender;
            puAutoList.StaysOpen = false;
            puAutoList.IsOpen = true;
        }

        private void MidiAutomateDeleteFromListClick(object sender, RoutedEventArgs e)
        {
            ((RuleSpec) puAutoList.DataContext).AutoMappingCollection.Remove((AutoMapping) ((Control) sender).DataContext);
        }

        private void MidiAutomateListClosed(object sender, EventArgs e)
        {
            dragManager.ListView = lvRuleSpecs;
        }

        private void RuleLineLoaded(object sender, RoutedEventArgs e)
        {
            // When a rule row loads, its mappings are re-linked to controls by name inside that
            // row, since mappings read from JSON carry only names.
            foreach (var am in ((RuleSpec) ((Control) sender).DataContext).AutoMappingCollection)
                am.cControl = (Control) ((Control) sender).FindName(am.sControlName);
        }

        private void tbLearnFromListChecked(object sender, RoutedEventArgs e)
        {
            // Checking a learn toggle in the list makes that mapping the target the MIDI handlers
            // fill in.
            amCurrentAutoMapping = (AutoMapping) ((Control) sender).DataContext;
        }

        //
        // Add/Delete Activation Conditions
        //
        private void AddConditions_Click(object sender, RoutedEventArgs e)
        {
            // New conditions go to the top, use the rule's controller and point back to the rule.
            var rs = (RuleSpec) ((Control) sender).DataContext;
            rs.RuleConditionCollection.Insert(0, new RuleCondition {
                cController = rs.cController,
                rsParent = rs
            });
        }

        private void DeleteAllConditions_Click(object sender, RoutedEventArgs e)
        {
            var rs = (RuleSpec) ((Control) sender).DataContext;
            if (MessageBox.Show("All rule conditions will be permanently deleted.  Okay?",
                    "Delete ALL Conditions?", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                MessageBoxResult.Yes)
                rs.RuleConditionCollection.Clear();
        }

        private void DeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            var rc = (RuleCondition) ((Control) sender).DataContext;
            var rs = rc.rsParent;
            // A condition without a parent rule is ignored.
            if (rs == null) return;
            if (MessageBox.Show("Rule condition " + rc.mMove.sDesc + " will be permanently deleted.  Okay?",
                    "Delete Condition?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                rs.RuleConditionCollection.Remove(rc);
        }

        //
        // Ensure moves on UI don't grab or leave list but eg CC or rule does.
        //
        private void NoDrag(object sender, MouseButtonEventArgs e)
        {
            // NoDrag and CanDrag turn row dragging off and on by detaching and reattaching the
            // list view.
            dragManager.ListView = null;
        }

        private void CanDrag(object sender, MouseButtonEventArgs e)
        {
            dragManager.ListView = lvRuleSpecs;
        }
    }
}
