/*
 * Lists the three detail levels a remote browser view streams.
 */
namespace RIFT.RemoteApps;

public enum BrowserQuality
{
    /// <summary>
    /// Zero value, so an unset BrowserQuality is Eco.
    /// </summary>
    Eco,
    Balanced,
    Detail
}
