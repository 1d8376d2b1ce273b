using System.Collections.Generic;

namespace SysazoDDCPro
{
    /// <summary>
    /// First-in first-out list of the cache files waiting to be sent to the central database.
    /// </summary>
    public class WaitingQueue<T> : Queue<T>
    {
    }
}
