namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Event handler which notifies when an Allplan instance has been opened.
    /// </summary>
    /// <param name="processId"></param>
    /// <param name="processPath"></param>
    public delegate void ProcessOpenedEventHandler(int processId, string processPath);

    /// <summary>
    /// Event handler which notifies when an Allplan instance has been closed.
    /// </summary>
    /// <param name="processPath"></param>
    public delegate void ProcessClosedEventHandler(string processPath);

    /// <summary>
    /// Event handler which notifies when an Allplan window has been opened.
    /// </summary>
    /// <param name="processId"></param>
    /// <param name="processPath"></param>
    public delegate void WindowOpenedEventHandler(int processId, string processPath);

    /// <summary>
    /// Event handler which notifies when an Allplan window has been closed.
    /// </summary>
    /// <param name="processId"></param>
    /// <param name="processPath"></param>
    public delegate void WindowClosedEventHandler(int processId, string processPath);
}
