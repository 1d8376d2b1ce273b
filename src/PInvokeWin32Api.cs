/*
 * Reads, replaces and removes the UTF-8 text of a named alternate data stream by opening
 * "path:name" directly through kernel32's CreateFileW, ReadFile, WriteFile and DeleteFileW. Each
 * opened handle is closed in a finally block, so an exception thrown while writing still releases
 * it. Both opens share read and write access, so the stream can be used while other handles hold
 * the file. ReadAlternateStream is static, while writing and deleting need an instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DistributionServer
{
    /// <summary>
    /// The NTFS alternate data streams that carry a file's tags: stream "path:name" holds UTF-8
    /// text. Paths may be in long form (\\?\UNC\...), which CreateFileW takes as it is.
    /// </summary>
    public class PInvokeWin32Api
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// CreateFileW signals failure with the handle value -1, not zero, so both opens compare
        /// against this rather than IntPtr.Zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string lpFileName);

        /// <summary>
        /// Returns the text of the stream, or "" when the file has no such stream.
        /// </summary>
        public static string ReadAlternateStream(string path, string name)
        {
            // With OPEN_EXISTING a missing stream fails to open instead of being created. Any
            // failed open, missing or unreadable, gives the empty result below.
            IntPtr hFile = CreateFileW(path + ":" + name, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (hFile == INVALID_HANDLE_VALUE)
            {
                return "";
            }
            try
            {
                MemoryStream objContent = new MemoryStream();
                byte[] buffer = new byte[4096];
                uint read;
                // ReadFile returns true with zero bytes at the end of the stream, so the loop also
                // stops on read == 0. For example, a 10000-byte stream takes reads of 4096, 4096
                // and 1808 bytes, then one of 0.
                while (ReadFile(hFile, buffer, (uint)buffer.Length, out read, IntPtr.Zero) && read > 0)
                {
                    objContent.Write(buffer, 0, (int)read);
                }
                // Decoding once after the loop keeps a multi-byte UTF-8 character intact when it
                // is split across two 4096-byte reads.
                return Encoding.UTF8.GetString(objContent.ToArray());
            }
            finally
            {
                CloseHandle(hFile);
            }
        }

        /// <summary>
        /// Replaces the text of the stream; throws when the stream cannot be written.
        /// </summary>
        public void WriteAlternateStream(string path, string name, string text)
        {
            // CREATE_ALWAYS truncates an existing stream, so shorter text leaves no tail of the
            // old content. Null text writes an empty stream.
            IntPtr hFile = CreateFileW(path + ":" + name, GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
            if (hFile == INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                byte[] content = Encoding.UTF8.GetBytes(text ?? "");
                uint written;
                if (!WriteFile(hFile, content, (uint)content.Length, out written, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                CloseHandle(hFile);
            }
        }

        /// <summary>
        /// Removes the stream; a missing stream is no error.
        /// </summary>
        public void DeleteAlternateStream(string path, string name)
        {
            // The result of DeleteFileW is not checked, which is why a missing stream raises no
            // error.
            DeleteFileW(path + ":" + name);
        }
    }
}
