/*
 * Declares the kernel32 calls that convert a path to its short 8.3 form and back. Callers pass a
 * StringBuilder and its capacity and get back the length written, the size needed when the buffer
 * is too small, or 0 on failure.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DistributionServer
{
    public class LongShotPath
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
        [MarshalAs(UnmanagedType.LPTStr)] string path,
        [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
        int shortPathLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(
         [MarshalAs(UnmanagedType.LPTStr)] string path,
         [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
         int longPathLength);
    }
}
