namespace CyroRex.Events
{
    /// <summary>
    /// This does not derive from EventArgs. It carries the new text for the splash screen.
    /// </summary>
    public class SplashScreenTextChangedEventArgs
    {
        /// <summary>
        /// Allows splash screen text to be modified for any event
        /// </summary>
        public string SplashScreenText { get; set; }
    }
}
