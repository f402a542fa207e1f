namespace RemoteViewer
{
    /**
    * Interface for receiving ClickData when the joystick area is pressed - or tablet touched -
     * down and up, respectively
    */
    public interface JoystickClickedListener
    {

        /// <summary>
        /// Called on touch down, with OnReleased following on touch up.
        /// </summary>
        void OnClicked();
        void OnReleased();

    }
}
