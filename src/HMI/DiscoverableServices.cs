using System;

namespace HMI {
    /// <summary>
    /// Service types offered by (some) devices
    /// </summary>
  [Serializable,Flags]
  public enum DiscoverableServices {
    /// <summary>
    /// Default, AIR+ Remote Viewer
    /// </summary>
    REMOTEVIEWER = 1,
    /// <summary>
    /// Tablet hosting Magelis Web Vision
    /// </summary>
    TABLETTARGET = 2,
    
    /// <summary>
    /// Subset of REMOTEVIEWER that provides MJPEG thumbnails instead of the full stream
    /// </summary>
    REMOTEVIEWERTHUMB = 4,
    /// <summary>
    /// Only used for the Remote Viewer Context filtering.
    /// </summary>
    REMOTEVIEWER_IXVIVAN = 8,

    /// <summary>Special value to discover all services.</summary>
    ALL_SERVICES = 65535,
  };
}
