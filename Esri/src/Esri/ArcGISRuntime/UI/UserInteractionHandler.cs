namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// Turns a platform's input into the geo view's gestures, and tells the view what input is
    /// held down.
    /// </summary>
    internal abstract class UserInteractionHandler
    {
        /// <summary>Whether flicks are played out here, rather than handed to the view as one fling.</summary>
        public abstract bool SimulatesFlick { get; }

        public abstract bool IsKeyPressed(string keyName);

        public abstract bool IsModifierKeyPressed(string keyName);

        /// <summary>Stops a gesture that is still to play out, such as a pending hold.</summary>
        public abstract void CancelFlick();
    }
}
