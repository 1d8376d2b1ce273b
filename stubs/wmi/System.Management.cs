// Stand-in for WMI's System.Management on Linux, for the Win32_Share lookups of
// DistributionServer (GetLogicalPathFromSharePath, TranslateUncToLogicalPath). It answers
//   Select * From Win32_Share Where Name = 'A' [or Name = 'B']
// in the scope \\SERVER\root\cimv2 from the shares that stubs/share.sh serves for SERVER: the
// links under /SERVER/, as the NetShareEnum stand-in in stubs/win32/win32.c reads them. Each
// share whose name is one of the names in the query becomes an object with the properties Name
// and Path (the folder the link points to). A server without the folder /SERVER cannot be
// reached. Any credentials are accepted. Only the members the library calls exist.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }

        public ManagementScope(string path, ConnectionOptions options) : this(path)
        {
            Options = options;
        }

        public ConnectionOptions Options { get; set; }
    }

    public class ObjectQuery
    {
        internal string QueryString;
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName)
        {
            QueryString = queryOrClassName;
        }
    }

    public class ManagementObjectSearcher : System.ComponentModel.Component
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string server = scope.Path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)[0];
            string serverFolder = "/" + server;
            if (!Directory.Exists(serverFolder))
                throw new COMException("The server " + server + " cannot be reached: there is no folder " + serverFolder + " (stubs/share.sh).");

            // The string literals of the WHERE clause, with WQL's \' and \\ escapes undone.
            var names = Regex.Matches(query.QueryString, @"'((?:[^'\\]|\\.)*)'")
                .Cast<Match>()
                .Select(match => Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1"))
                .ToList();

            var shares = new DirectoryInfo(serverFolder).GetDirectories()
                .Where(link => names.Contains(link.Name) && link.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .Select(link => new ManagementObject(link.Name, RealPath(link.FullName)))
                .ToList();
            return new ManagementObjectCollection(shares);
        }

        [DllImport("libc", EntryPoint = "realpath")]
        private static extern IntPtr realpath(string path, IntPtr resolved);

        [DllImport("libc", EntryPoint = "free")]
        private static extern void free(IntPtr pointer);

        // The folder a link points to.
        private static string RealPath(string path)
        {
            IntPtr resolved = realpath(path, IntPtr.Zero);
            string result = Marshal.PtrToStringAnsi(resolved);
            free(resolved);
            return result;
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        // WMI reads property names regardless of case.
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string name, string path)
        {
            properties["Name"] = name;
            properties["Path"] = path;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string name, string path) : base(name, path)
        {
        }
    }
}
