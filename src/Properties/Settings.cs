/*
 * Declares the program's per-user settings on ApplicationSettingsBase. Each property reads and
 * writes the base indexer under its own name. When nothing is stored yet, the attribute's default
 * text is converted to the property type on first read. One synchronized instance, Default, is
 * shared by the whole program, so all threads go through the same store. Values persist only when
 * Save is called; until then, changes exist only in memory.
 */
using System;
using System.Configuration;

namespace BriroFen.Properties
{
    /// <summary>
    /// The user's settings, kept between runs by Save. The Leap defaults are ControllerLeap's
    /// default working space and tracking.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes access to the values thread-safe; every caller shares this single
        /// instance.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Stored as one string whose default is empty, so code reading it must handle an empty
        /// value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string Presets { get { return (string)this["Presets"]; } set { this["Presets"] = value; } }

        /// <summary>
        /// PinPreset starts False and PinnedPreset starts empty, so a fresh store has nothing
        /// pinned.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PinPreset { get { return (bool)this["PinPreset"]; } set { this["PinPreset"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PinnedPreset { get { return (string)this["PinnedPreset"]; } set { this["PinnedPreset"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Topmost { get { return (bool)this["Topmost"]; } set { this["Topmost"] = value; } }

        /// <summary>
        /// Stored as an int, default 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int Thru { get { return (int)this["Thru"]; } set { this["Thru"] = value; } }

        /// <summary>
        /// The "0, 0" defaults are parsed by the Point and Size type converters into the origin and
        /// an empty size, so a fresh store holds no saved placement.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public System.Drawing.Point WindowLocation { get { return (System.Drawing.Point)this["WindowLocation"]; } set { this["WindowLocation"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public System.Drawing.Size WindowSize { get { return (System.Drawing.Size)this["WindowSize"]; } set { this["WindowSize"] = value; } }

        /// <summary>
        /// True in a fresh store; it stays True until code sets it False and saves.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool bUpgradeNeeded { get { return (bool)this["bUpgradeNeeded"]; } set { this["bUpgradeNeeded"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool bStartMinimized { get { return (bool)this["bStartMinimized"]; } set { this["bStartMinimized"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool bMinimizeToTray { get { return (bool)this["bMinimizeToTray"]; } set { this["bMinimizeToTray"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool bAutoPresetChangeNoWarning { get { return (bool)this["bAutoPresetChangeNoWarning"]; } set { this["bAutoPresetChangeNoWarning"] = value; } }

        /// <summary>
        /// The default text is parsed as a DateTime, giving an early date.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime dtSnoozeUpdatesUntil { get { return (DateTime)this["dtSnoozeUpdatesUntil"]; } set { this["dtSnoozeUpdatesUntil"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string sIgnoreUpdateVersion { get { return (string)this["sIgnoreUpdateVersion"]; } set { this["sIgnoreUpdateVersion"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string sMidiInterfaceName { get { return (string)this["sMidiInterfaceName"]; } set { this["sMidiInterfaceName"] = value; } }

        /// <summary>
        /// Channels here are 1-based, the same convention RuleSpec.iMidiChannel uses when it sends
        /// on channel - 1; the default 1 is the first channel.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int iMidiChannel { get { return (int)this["iMidiChannel"]; } set { this["iMidiChannel"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string sGlobalMidiInInterfaceName { get { return (string)this["sGlobalMidiInInterfaceName"]; } set { this["sGlobalMidiInInterfaceName"] = value; } }

        /// <summary>
        /// Also 1-based, default 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int iGlobalMidiInChannel { get { return (int)this["iGlobalMidiInChannel"]; } set { this["iGlobalMidiInChannel"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string sMidiInInterfaceName { get { return (string)this["sMidiInInterfaceName"]; } set { this["sMidiInInterfaceName"] = value; } }

        /// <summary>
        /// The default is a complete preset in JSON: a name, the Leap Motion controller and an
        /// empty Rules array.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("{ \"Name\": \"- Blank -\", \"Controller\": \"Leap Motion\", \"Rules\": [] }")]
        public string sDefPreBlank { get { return (string)this["sDefPreBlank"]; } set { this["sDefPreBlank"] = value; } }

        /// <summary>
        /// Both collections are kept as serialized text; an empty string means none is stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string sPresetMappingCollection { get { return (string)this["sPresetMappingCollection"]; } set { this["sPresetMappingCollection"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string sGlobalAutoMappingCollection { get { return (string)this["sGlobalAutoMappingCollection"]; } set { this["sGlobalAutoMappingCollection"] = value; } }

        /// <summary>
        /// The six bounds form a working box 300 wide on X (-150..150), 300 on Y (100..400) and 200
        /// on Z (-100..100); each minimum is below its maximum.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-150")]
        public float rLeapMinX { get { return (float)this["rLeapMinX"]; } set { this["rLeapMinX"] = value; } }

        [UserScopedSetting, DefaultSettingValue("150")]
        public float rLeapMaxX { get { return (float)this["rLeapMaxX"]; } set { this["rLeapMaxX"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public float rLeapMinY { get { return (float)this["rLeapMinY"]; } set { this["rLeapMinY"] = value; } }

        [UserScopedSetting, DefaultSettingValue("400")]
        public float rLeapMaxY { get { return (float)this["rLeapMaxY"]; } set { this["rLeapMaxY"] = value; } }

        [UserScopedSetting, DefaultSettingValue("-100")]
        public float rLeapMinZ { get { return (float)this["rLeapMinZ"]; } set { this["rLeapMinZ"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public float rLeapMaxZ { get { return (float)this["rLeapMaxZ"]; } set { this["rLeapMaxZ"] = value; } }

        /// <summary>
        /// Kept as text and empty by default; CurrentWorkingSpace starts at 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ThreeWorkingSpaces { get { return (string)this["ThreeWorkingSpaces"]; } set { this["ThreeWorkingSpaces"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int CurrentWorkingSpace { get { return (int)this["CurrentWorkingSpace"]; } set { this["CurrentWorkingSpace"] = value; } }

        /// <summary>
        /// Tracking options are stored as ints: the palm defaults to 5, the thumb and fingers to 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int iLeapTrackPalm { get { return (int)this["iLeapTrackPalm"]; } set { this["iLeapTrackPalm"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int iLeapTrackThumb { get { return (int)this["iLeapTrackThumb"]; } set { this["iLeapTrackThumb"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int iLeapTrackPointer { get { return (int)this["iLeapTrackPointer"]; } set { this["iLeapTrackPointer"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int iLeapTrackMiddle { get { return (int)this["iLeapTrackMiddle"]; } set { this["iLeapTrackMiddle"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int iLeapTrackFourth { get { return (int)this["iLeapTrackFourth"]; } set { this["iLeapTrackFourth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int iLeapTrackPinky { get { return (int)this["iLeapTrackPinky"]; } set { this["iLeapTrackPinky"] = value; } }

        /// <summary>
        /// iSpeedSmoother defaults to 40 and iMaxSpeed to 1000.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("40")]
        public int iSpeedSmoother { get { return (int)this["iSpeedSmoother"]; } set { this["iSpeedSmoother"] = value; } }

        [UserScopedSetting, DefaultSettingValue("1000")]
        public int iMaxSpeed { get { return (int)this["iMaxSpeed"]; } set { this["iMaxSpeed"] = value; } }
    }
}
