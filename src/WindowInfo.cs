namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// A top-level window and the process that owns it.
    /// </summary>
    public class WindowInfo
    {
        public int ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public string ProcessPath { get; set; }
    }
}
