namespace RemoteViewer
{
    /**
     * Interface for receiving MovementData when the joystick is moved
     */
    public interface JoystickMovedListener
    {

        /// <summary>
        /// Reports the pan and tilt values whenever the joystick moves.
        /// </summary>
        void OnMoved(int pan, int tilt);
        void OnReleased();
        void OnReturnedToCenter();
    }

}
