/*
 * A WPF calibration window for a ControllerLeap. It edits three workspace ranges (MotionRange
 * objects built from the controller's), tracking weights per hand part, speed smoothing and
 * maximum speed. Live motion events move a position marker, and while learning they grow a
 * bounding box in the fMin/fMax fields; Get_Current_Space writes those fields into the shown
 * space. Done writes everything back to the controller and the application settings and then
 * closes. Cancel only closes, and every close unsubscribes from motion events.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BriroFen
{
	public partial class LeapCal : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Controller whose ranges, tracking weights and speeds are read by
		/// RefreshCalibrationDisplay and written only by Done_Click.
		/// </summary>
		private ControllerLeap cLeap;
		/// <summary>
		/// The window's own three working spaces, indexed by iCurrentWorkingSpace; edits stay here
		/// until Done copies them into the controller.
		/// </summary>
		Controller.MotionRange[] mrWorkSpaceConfig = new Controller.MotionRange[3];

		/// <summary>
		/// The six bounds of the shown space. They are loaded from mrWorkSpaceConfig on refresh,
		/// loaded from defaults, or grown by learning, and Get_Current_Space writes them back.
		/// </summary>
		private float fMinX = 0;
		private float fMaxX = 0;
		private float fMinY = 0;
		private float fMaxY = 0;
		private float fMinZ = 0;
		private float fMaxZ = 0;
		/// <summary>
		/// Index into mrWorkSpaceConfig; anything outside 0-2 makes the indexing throw.
		/// </summary>
		private int iCurrentWorkingSpace = 0;
		private bool bLearning = false;
		/// <summary>
		/// Stays false in a learning session until the first motion sample seeds the bounds;
		/// Get_Current_Space and the toggle handler use it to tell whether anything was learned.
		/// </summary>
		private bool bFirstLearningRead = false;

		private double pvtPositionUpDown = 0.0;
		/// <summary>
		/// Setters raise PropertyChanged so anything bound to these offsets follows the hand;
		/// values are pixel offsets clamped by HandleRawMotionEvent.
		/// </summary>
		public double dPositionUpDown { get { return pvtPositionUpDown; } set { pvtPositionUpDown = value; NotifyPropertyChanged("dPositionUpDown"); } }

		/// <summary>
		/// 200 is the middle of the 400-pixel left/right track, as 125 is of the 250-pixel
		/// forward/back track.
		/// </summary>
		private double pvtPositionLeftRight = 200.0;
		public double dPositionLeftRight { get { return pvtPositionLeftRight; } set { pvtPositionLeftRight = value; NotifyPropertyChanged("dPositionLeftRight"); } }

		private double pvtPositionForwardBack = 125.0;
		public double dPositionForwardBack { get { return pvtPositionForwardBack; } set { pvtPositionForwardBack = value; NotifyPropertyChanged("dPositionForwardBack"); } }

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Callers pass the property name explicitly, so the CallerMemberName default is not relied
		/// on.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Last reported frame rate; it stays 0 until a motion event arrives, and the smoothing
		/// text is not updated while it is 0.
		/// </summary>
		private float fFrameRate;

		// construction
		public LeapCal(ControllerLeap cntLeap)
		{
			cLeap = cntLeap;

			this.InitializeComponent();

			// Later edits go to these objects, not to cLeap.mrWorkingSpace, until Done_Click
			// copies them across.
			mrWorkSpaceConfig[0] = new Controller.MotionRange(cLeap.mrWorkingSpace[0]);
			mrWorkSpaceConfig[1] = new Controller.MotionRange(cLeap.mrWorkingSpace[1]);
			mrWorkSpaceConfig[2] = new Controller.MotionRange(cLeap.mrWorkingSpace[2]);
			iCurrentWorkingSpace = cLeap.iCurrentWorkingSpace;

			// Only a tLeap controller is subscribed; with any other type no samples arrive, so
			// learning never records a read.
			if (cLeap.tType == Controller.ControlType.tLeap)
				cLeap.RawMotionEvent += HandleRawMotionEvent;

			// Draws the stored space and controller settings first; the switch then checks the
			// radio button matching the stored index.
			RefreshCalibrationDisplay();

			switch (iCurrentWorkingSpace)
			{
            case 0:
				rbA.IsChecked = true;
				break;
			case 1:
				rbB.IsChecked = true;
				break;
			case 2:
				rbC.IsChecked = true;
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Outside learning, draws the shown space as bars: left margin = (min - fullMin)/(fullMax
		/// - fullMin) * width, right margin = (fullMax - max)/(fullMax - fullMin) * width, with
		/// widths 400, 150 and 250 for axes 0, 1 and 2. For a full range of -200..200 and a space
		/// of -100..150 that gives 100 and 50. During learning it only clears bFirstLearningRead,
		/// so the next sample reseeds the box. In both cases the sliders are reloaded from the
		/// controller.
		/// </summary>
		private void RefreshCalibrationDisplay()
		{
			// if we are not in learning mode, update the display with our Working Space setting
			if (!bLearning)
			{
				// display working range
				rLeftRight.Margin = new Thickness(((mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[0] - cLeap.mrFullRange.fMin[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0])) * 400, 0, (cLeap.mrFullRange.fMax[0] - mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0]) * 400, 0);
				// Values are divided by 10 for the cm labels; the minimum is divided by -10 so the
				// left and far labels read positive for negative bounds.
				tbXleft.Text = String.Format("{0:F1} cm", mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[0] / -10f);
				tbXright.Text = String.Format("{0:F1} cm", mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[0] / 10f);

				rUpDown.Margin = new Thickness(((mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[1] - cLeap.mrFullRange.fMin[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1])) * 150, 0, (cLeap.mrFullRange.fMax[1] - mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1]) * 150, 0);
				tbYup.Text = String.Format("{0:F1} cm", mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[1] / 10f);

				rFrontBack.Margin = new Thickness(((mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[2] - cLeap.mrFullRange.fMin[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2])) * 250, 0, (cLeap.mrFullRange.fMax[2] - mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2]) * 250, 0);
				tbZfar.Text = String.Format("{0:F1} cm", mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[2] / -10f);
				tbZnear.Text = String.Format("{0:F1} cm", mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[2] / 10f);

				// Loading the fields here keeps Get_Current_Space from writing stale bounds into
				// this space.
				fMaxX = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[0];
				fMinX = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[0];
				fMaxY = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[1];
				fMinY = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[1];
				fMaxZ = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[2];
				fMinZ = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[2];

			}
			else
				bFirstLearningRead = false;

			// motion trackers
			slPalm.Value = cLeap.iTracking[0];
			slThumb.Value = cLeap.iTracking[1];
			slPointer.Value = cLeap.iTracking[2];
			slMiddle.Value = cLeap.iTracking[3];
			slFourth.Value = cLeap.iTracking[4];
			slPinky.Value = cLeap.iTracking[5];
			slSmooth.Value = cLeap.iSpeedSmoother;

			// Max Speed
			slMaxSpeed.Value = cLeap.iMaxSpeed;
			// The slider value is divided by 10, so 500 shows "Maximum Speed: 50 cm/s".
			txtMaxSpeed.Text = String.Format("Maximum Speed: {0:F0} cm/s", slMaxSpeed.Value / 10f);

			UpdateHandParts();
		}

		/// <summary>
		/// Opacity is (value + 1) / 6, so a weight of 0 gives about 0.17 and a weight of 5 gives
		/// 1.0.
		/// </summary>
		private void UpdateHandParts()
		{
			iPalm.Opacity = (0.16666667f) * (slPalm.Value + 1);
			iThumb.Opacity = (0.16666667f) * (slThumb.Value + 1);
			iPointer.Opacity = (0.16666667f) * (slPointer.Value + 1);
			iMiddle.Opacity = (0.16666667f) * (slMiddle.Value + 1);
			iFourth.Opacity = (0.16666667f) * (slFourth.Value + 1);
			iPinky.Opacity = (0.16666667f) * (slPinky.Value + 1);
		}

		/// <summary>
		/// The display, the fMin/fMax fields and the shown space in mrWorkSpaceConfig take the
		/// defaults, so Done saves them and Cancel discards them.
		/// </summary>
		private void SetToDefaults()
		{
			// Learning is cleared explicitly so the Get_Current_Space call below passes its check
			// and stores the defaults.
			butLearn.IsChecked = false;
			bLearning = false;

			// display working range
			rLeftRight.Margin = new Thickness(((cLeap.mrDefaultRange.fMin[0] - cLeap.mrFullRange.fMin[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0])) * 400, 0, (cLeap.mrFullRange.fMax[0] - cLeap.mrDefaultRange.fMax[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0]) * 400, 0);
			tbXleft.Text = String.Format("{0:F1} cm", cLeap.mrDefaultRange.fMin[0] / -10f);
			tbXright.Text = String.Format("{0:F1} cm", cLeap.mrDefaultRange.fMax[0] / 10f);

			rUpDown.Margin = new Thickness(((cLeap.mrDefaultRange.fMin[1] - cLeap.mrFullRange.fMin[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1])) * 150, 0, (cLeap.mrFullRange.fMax[1] - cLeap.mrDefaultRange.fMax[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1]) * 150, 0);
			tbYup.Text = String.Format("{0:F1} cm", cLeap.mrDefaultRange.fMax[1] / 10f);

			rFrontBack.Margin = new Thickness(((cLeap.mrDefaultRange.fMin[2] - cLeap.mrFullRange.fMin[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2])) * 250, 0, (cLeap.mrFullRange.fMax[2] - cLeap.mrDefaultRange.fMax[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2]) * 250, 0);
			tbZfar.Text = String.Format("{0:F1} cm", cLeap.mrDefaultRange.fMin[2] / -10f);
			tbZnear.Text = String.Format("{0:F1} cm", cLeap.mrDefaultRange.fMax[2] / 10f);

			fMaxX = cLeap.mrDefaultRange.fMax[0];
			fMinX = cLeap.mrDefaultRange.fMin[0];
			fMaxY = cLeap.mrDefaultRange.fMax[1];
			fMinY = cLeap.mrDefaultRange.fMin[1];
			fMaxZ = cLeap.mrDefaultRange.fMax[2];
			fMinZ = cLeap.mrDefaultRange.fMin[2];
			// Writes the default bounds into the shown space only; the other two spaces and the
			// controller stay unchanged.
			Get_Current_Space();

			// Default weights are palm 5 and every finger 0, with smoothing 40; the maximum speed
			// slider is left as it is.
			slPalm.Value = 5;
			slThumb.Value = 0;
			slPointer.Value = 0;
			slMiddle.Value = 0;
			slFourth.Value = 0;
			slPinky.Value = 0;
			slSmooth.Value = 40;
        }

		#region EVENTHANDLERS --------------------------------------------------------------------

		private void HandleRawMotionEvent(object sender, Controller.MotionEventArgs e)
		{
			// if our frame rate is non-zero, show in our control panel
			if (e.msState.fFrameRate > 0f)
				txtFrameRate.Text = "Framerate (fps): " + string.Format("{0:F1}", e.msState.fFrameRate);
			else
				txtFrameRate.Text = "Framerate (fps): ---";

			// Kept for slSpeedSmoother_ValueChanged, which turns the frame rate into a delay in
			// ms.
			fFrameRate = e.msState.fFrameRate;

			// update our position in the navigation panel
			dPositionLeftRight = Helpers.Clamp((e.msState.fValue[0] - cLeap.mrFullRange.fMin[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0]) * 400, 0, 400);
			dPositionUpDown = Helpers.Clamp((e.msState.fValue[1] - cLeap.mrFullRange.fMin[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1]) * 150, 0, 150);
			dPositionForwardBack = Helpers.Clamp((e.msState.fValue[2] - cLeap.mrFullRange.fMin[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2]) * 250, 0, 250);

			if (bLearning)
			{
				// The first sample seeds all six bounds; otherwise the zeros set when learning
				// starts would force the origin into the box.
				if (bFirstLearningRead)
				{
					fMaxX = Math.Max(fMaxX, e.msState.fValue[0]);
					fMinX = Math.Min(fMinX, e.msState.fValue[0]);
					fMaxY = Math.Max(fMaxY, e.msState.fValue[1]);
					fMinY = Math.Min(fMinY, e.msState.fValue[1]);
					fMaxZ = Math.Max(fMaxZ, e.msState.fValue[2]);
					fMinZ = Math.Min(fMinZ, e.msState.fValue[2]);
				}
				else
				{
					fMaxX = e.msState.fValue[0];
					fMinX = e.msState.fValue[0];
					fMaxY = e.msState.fValue[1];
					fMinY = e.msState.fValue[1];
					fMaxZ = e.msState.fValue[2];
					fMinZ = e.msState.fValue[2];
					bFirstLearningRead = true;
				}

				// upper bound
				fMaxX = Math.Min(fMaxX, cLeap.mrFullRange.fMax[0]);
				fMaxY = Math.Min(fMaxY, cLeap.mrFullRange.fMax[1]);
				fMaxZ = Math.Min(fMaxZ, cLeap.mrFullRange.fMax[2]);
				// lower bounds
				fMinX = Math.Max(fMinX, cLeap.mrFullRange.fMin[0]);
				fMinY = Math.Max(fMinY, cLeap.mrFullRange.fMin[1]);
				fMinZ = Math.Max(fMinZ, cLeap.mrFullRange.fMin[2]);

				//  if symmetrical, only get left half and then mirror it
				if (tbSym.IsChecked == true)
				{
					fMaxX = Math.Max(Math.Abs(fMinX), Math.Abs(fMaxX));
					fMinX = -fMaxX;
					fMaxZ = Math.Max(Math.Abs(fMinZ), Math.Abs(fMaxZ));
					fMinZ = -fMaxZ;
					fMinY = cLeap.mrFullRange.fMin[1];
                }

				// display working range
				rLeftRight.Margin = new Thickness(((fMinX - cLeap.mrFullRange.fMin[0]) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0])) * 400, 0, (cLeap.mrFullRange.fMax[0] - fMaxX) / (cLeap.mrFullRange.fMax[0] - cLeap.mrFullRange.fMin[0]) * 400, 0);
				tbXleft.Text = String.Format("{0:F1} cm", fMinX / -10f);
				tbXright.Text = String.Format("{0:F1} cm", fMaxX / 10f);

				rUpDown.Margin = new Thickness(((fMinY - cLeap.mrFullRange.fMin[1]) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1])) * 150, 0, (cLeap.mrFullRange.fMax[1] - fMaxY) / (cLeap.mrFullRange.fMax[1] - cLeap.mrFullRange.fMin[1]) * 150, 0);
				tbYup.Text = String.Format("{0:F1} cm", fMaxY / 10f);

				rFrontBack.Margin = new Thickness(((fMinZ - cLeap.mrFullRange.fMin[2]) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2])) * 250, 0, (cLeap.mrFullRange.fMax[2] - fMaxZ) / (cLeap.mrFullRange.fMax[2] - cLeap.mrFullRange.fMin[2]) * 250, 0);
				tbZfar.Text = String.Format("{0:F1} cm", fMinZ / -10f);
				tbZnear.Text = String.Format("{0:F1} cm", fMaxZ / 10f);
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Mirrors the constructor's condition and runs for Done, Cancel and any other close.
			if (cLeap.tType == Controller.ControlType.tLeap)
				cLeap.RawMotionEvent -= HandleRawMotionEvent;
		}

		/// <summary>
		/// Checking the toggle starts a session with zeroed bounds. Unchecking it either restores
		/// the stored space when no sample arrived, or commits the learned box.
		/// </summary>
		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			if (((ToggleButton)sender).IsChecked.Value)
			{
				bLearning = true;
				fMaxX = fMaxY = fMaxZ = 0;
				fMinX = fMaxX;
				fMinY = fMaxY;
				fMinZ = fMaxZ;
				bFirstLearningRead = false;
			}
			else
			{
				// Must be cleared before RefreshCalibrationDisplay, which redraws the ranges only
				// when not learning.
				bLearning = false;
				// if we didn't get a range read, then just reset back to previous
				if (!bFirstLearningRead)
				{
					mrWorkSpaceConfig[iCurrentWorkingSpace].CopyFrom(cLeap.mrWorkingSpace[iCurrentWorkingSpace]);
					RefreshCalibrationDisplay();
				}
				else
					Get_Current_Space();
			}
		}

		private void Reset_Click(object sender, RoutedEventArgs e)
		{
			// Restores only the shown space from the controller; the refresh also reloads every
			// slider from the controller.
			mrWorkSpaceConfig[iCurrentWorkingSpace].CopyFrom(cLeap.mrWorkingSpace[iCurrentWorkingSpace]);
			RefreshCalibrationDisplay();
		}

		private void Default_Click(object sender, RoutedEventArgs e)
		{
			SetToDefaults();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Nothing is written to the controller or the settings on this path.
			Close();
		}

		private void Get_Current_Space()
		{
			// update our current working space with these numbers
			if ((bLearning == true && bFirstLearningRead == true) || bLearning == false)
			{
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[0] = fMinX;
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[0] = fMaxX;
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[1] = fMinY;
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[1] = fMaxY;
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[2] = fMinZ;
				mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[2] = fMaxZ;
			}
		}

		private void Done_Click(object sender, RoutedEventArgs e)
		{
			// if currently in learning mode, update our current working range
			if (bLearning)
			{
				// Commits the learned box before the copy, since learning keeps it only in the
				// fields.
				Get_Current_Space();
				bLearning = false;
			}

			cLeap.iCurrentWorkingSpace = iCurrentWorkingSpace;

			for (int i = 0; i < 3; i++)
			{
				// Values are copied element by element into the controller's existing range
				// objects rather than replacing them.
				cLeap.mrWorkingSpace[i].fMin[0] = mrWorkSpaceConfig[i].fMin[0];
				cLeap.mrWorkingSpace[i].fMax[0] = mrWorkSpaceConfig[i].fMax[0];
				cLeap.mrWorkingSpace[i].fMin[1] = mrWorkSpaceConfig[i].fMin[1];
				cLeap.mrWorkingSpace[i].fMax[1] = mrWorkSpaceConfig[i].fMax[1];
				cLeap.mrWorkingSpace[i].fMin[2] = mrWorkSpaceConfig[i].fMin[2];
				cLeap.mrWorkingSpace[i].fMax[2] = mrWorkSpaceConfig[i].fMax[2];
			}

			// The controller's current range is set to the selected space.
			cLeap.mrCurrentRange.fMin[0] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[0];
			cLeap.mrCurrentRange.fMax[0] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[0];
			cLeap.mrCurrentRange.fMin[1] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[1];
			cLeap.mrCurrentRange.fMax[1] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[1];
			cLeap.mrCurrentRange.fMin[2] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMin[2];
			cLeap.mrCurrentRange.fMax[2] = mrWorkSpaceConfig[iCurrentWorkingSpace].fMax[2];

			// if none, default to palm
			if (slPalm.Value == 0 && slThumb.Value == 0 && slPointer.Value == 0 && slMiddle.Value == 0 && slFourth.Value == 0 && slPinky.Value == 0)
				slPalm.Value = 1;

			// The casts to int truncate any fractional slider value.
			cLeap.iTracking[0] = (int)slPalm.Value;
			cLeap.iTracking[1] = (int)slThumb.Value;
			cLeap.iTracking[2] = (int)slPointer.Value;
			cLeap.iTracking[3] = (int)slMiddle.Value;
			cLeap.iTracking[4] = (int)slFourth.Value;
			cLeap.iTracking[5] = (int)slPinky.Value;

			cLeap.iSpeedSmoother = (int)slSmooth.Value;

			cLeap.iMaxSpeed = (int)slMaxSpeed.Value;

			// set static settings
			Properties.Settings.Default.rLeapMinX = mrWorkSpaceConfig[0].fMin[0];
			Properties.Settings.Default.rLeapMaxX = mrWorkSpaceConfig[0].fMax[0];
			Properties.Settings.Default.rLeapMinY = mrWorkSpaceConfig[0].fMin[1];
			Properties.Settings.Default.rLeapMaxY = mrWorkSpaceConfig[0].fMax[1];
			Properties.Settings.Default.rLeapMinZ = mrWorkSpaceConfig[0].fMin[2];
			Properties.Settings.Default.rLeapMaxZ = mrWorkSpaceConfig[0].fMax[2];

			// Builds 18 numbers joined by '|', as minX|maxX|minY|maxY|minZ|maxZ for spaces 0, 1
			// and 2; invariant culture keeps '.' as the decimal mark whatever the user's locale.
			String strSpaces = "";
			// create string for other settings
			for (int i = 0; i < 3; i++)
			{
				strSpaces += mrWorkSpaceConfig[i].fMin[0].ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
				strSpaces += mrWorkSpaceConfig[i].fMax[0].ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
				strSpaces += mrWorkSpaceConfig[i].fMin[1].ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
				strSpaces += mrWorkSpaceConfig[i].fMax[1].ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
				strSpaces += mrWorkSpaceConfig[i].fMin[2].ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
				strSpaces += mrWorkSpaceConfig[i].fMax[2].ToString(System.Globalization.CultureInfo.InvariantCulture);
				if (i < 2)
					strSpaces += "|";
            }

			Properties.Settings.Default.ThreeWorkingSpaces = strSpaces;

			Properties.Settings.Default.CurrentWorkingSpace = iCurrentWorkingSpace;

			Properties.Settings.Default.iLeapTrackPalm = cLeap.iTracking[0];
			Properties.Settings.Default.iLeapTrackThumb = cLeap.iTracking[1];
			Properties.Settings.Default.iLeapTrackPointer = cLeap.iTracking[2];
			Properties.Settings.Default.iLeapTrackMiddle = cLeap.iTracking[3];
			Properties.Settings.Default.iLeapTrackFourth = cLeap.iTracking[4];
			Properties.Settings.Default.iLeapTrackPinky = cLeap.iTracking[5];

			Properties.Settings.Default.iSpeedSmoother = cLeap.iSpeedSmoother;
			Properties.Settings.Default.iMaxSpeed = cLeap.iMaxSpeed;

			// Persists all the assigned settings before the window closes.
			Properties.Settings.Default.Save();

			Close();
		}

		private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
		{
			Slider slideSender = (Slider)sender;
			// Same (value + 1) / 6 opacity as UpdateHandParts; a sender whose name is not listed
			// changes nothing.
			float fOpacity = 0.16666667f * (float)(slideSender.Value + 1);
			switch (slideSender.Name)
			{
			case "slPalm":
				iPalm.Opacity = fOpacity;
				break;
			case "slThumb":
				iThumb.Opacity = fOpacity;
				break;
			case "slPointer":
				iPointer.Opacity = fOpacity;
				break;
			case "slMiddle":
				iMiddle.Opacity = fOpacity;
				break;
			case "slFourth":
				iFourth.Opacity = fOpacity;
				break;
			case "slPinky":
				iPinky.Opacity = fOpacity;
				break;
			}
		}

		/// <summary>
		/// Ends any learning session, stores the fields into the old space, and only then switches
		/// the index and draws the new space.
		/// </summary>
		private void rbSpace_Checked(object sender, RoutedEventArgs e)
		{
			// reset if in learning mode
			if (bLearning)
			{
				butLearn.IsChecked = false;
				bLearning = false;
				if (!bFirstLearningRead)
					mrWorkSpaceConfig[iCurrentWorkingSpace].CopyFrom(cLeap.mrWorkingSpace[iCurrentWorkingSpace]);
			}

			// before changing working space, save current
			Get_Current_Space();

			// The radio button's Tag must convert to 0, 1 or 2.
			iCurrentWorkingSpace = System.Convert.ToInt32(((RadioButton)sender).Tag);

			RefreshCalibrationDisplay();
		}

		private void slMaxSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
		{
			// The handler can run before txtMaxSpeed exists, for example while the XAML loads.
			if (txtMaxSpeed != null)
				txtMaxSpeed.Text = String.Format("Maximum Speed: {0:F0} cm/s", slMaxSpeed.Value / 10f);
		}

		private void slSpeedSmoother_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
		{
			// The delay is the frame period times (frames - 1): at 60 fps with 40 frames that is
			// 16.67 * 39, about 650.0 ms. Before any frame rate is known, the text is left
			// unchanged.
			if (txtSmoothDelay != null)
				if (fFrameRate > 0f)
					txtSmoothDelay.Text = String.Format("Speed Reading Smoothing: {0:f0} frames / {1:f1} ms", slSmooth.Value, (1000f / fFrameRate) * Helpers.Clamp((float)slSmooth.Value - 1, 0, 100000));
        }

		private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Redraws the ranges and sliders from the current state whenever the DataContext
			// changes.
			RefreshCalibrationDisplay();
		}

        #endregion

    }
}
