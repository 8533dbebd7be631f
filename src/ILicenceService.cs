namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Service which handles Peldafen.Alm.Licence.Lib.C3Lib interactions.
    /// </summary>
    public interface ILicenceService
    {
        /// <summary>
        /// Attempts to return the licence.
        /// </summary>
        void ReturnLicence();
    }
}
