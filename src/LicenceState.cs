namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Defines possible states about the current licence.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>
        /// Default state.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The licence can be released now.
        /// </summary>
        CanBeReleased,
        /// <summary>
        /// The licence has been released.
        /// </summary>
        IsReleased,
        /// <summary>
        /// There has been an exception during the relase of the licence.
        /// </summary>
        ReleaseFailed,
    }
}
