namespace BriroFen
{
    public class ControllerJoy : Controller
    {
        /// <summary>
        /// iNum only numbers the display name, so the default gives "Joystick 1".
        /// </summary>
        public ControllerJoy(int iNum = 1)
        {
            // Three motions are offered; the twist one works only on a stick with a twist axis, as
            // its hint tells the user.
            mMoves = new Controller.Move[]
            {
                new Controller.Move() { mMotion = Controller.Motions.mLeftRight,  sDesc = "Move Left/Right",  sImagePath = "/images/joy-LR.png" ,  sHint = "Hint:  Disengage spring for better responsiveness" },
                new Controller.Move() { mMotion = Controller.Motions.mUpDown,     sDesc = "Move Fore/Back",   sImagePath="/images/joy-NF.png" ,  sHint = "Hint:  Disengage spring for better responsiveness" },
                new Controller.Move() { mMotion = Controller.Motions.mTwistLeftRight, sDesc = "Twist Left/Right",sImagePath="/images/joy-twistLR.png",  sHint = "'3D' joystick with twist needed"},
            };
            sName = "Joystick " + iNum.ToString();
            sImagePath = @"/images/joystick.png";
            tType = ControlType.tJoy;
        }
    }
}
