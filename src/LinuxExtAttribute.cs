using System;
using System.Linq;
using System.Text;
using Renci.SshNet;

namespace DistributionServer
{
    /// <summary>
    /// The tags of a file on a Linux or Unix share: extended attribute user.&lt;name&gt; of the file,
    /// read and set with getfattr and setfattr over an SSH session with the server. Paths are the
    /// server-local paths of the share mapping, whose leading '/' and separators are restored here.
    /// </summary>
    public class LinuxExtAttribute
    {
        /// <summary>
        /// Connects on port 22, as m_LinuxPort says, with the user part of "domain\user".
        /// </summary>
        public SshClient LinuxSSHConnection(string ip, string user, string password)
        {
            SshClient objClient = new SshClient(ip, 22, user.Split('\\').Last(), password);
            objClient.Connect();
            return objClient;
        }

        /// <summary>
        /// Returns the value of the attribute, or "" when the file has none.
        /// </summary>
        public string GetAttribute(SshClient client, string path, string name)
        {
            SshCommand objCommand = client.RunCommand("getfattr --absolute-names --only-values -n " + Quote("user." + name) + " " + Quote(LinuxPath(path)));
            return objCommand.ExitStatus == 0 ? objCommand.Result : "";
        }

        /// <summary>
        /// The value travels base64-encoded ("0s"), so spaces, quotes and XML pass intact.
        /// </summary>
        public void SetAttribute(SshClient client, string path, string name, string value)
        {
            SshCommand objCommand = client.RunCommand("setfattr -n " + Quote("user." + name) + " -v 0s" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")) + " " + Quote(LinuxPath(path)));
            if (objCommand.ExitStatus != 0)
            {
                throw new Exception(objCommand.Error);
            }
        }

        /// <summary>
        /// Removes the attribute; a missing attribute is no error.
        /// </summary>
        public void DeleteAttribute(SshClient client, string path, string name)
        {
            client.RunCommand("setfattr -x " + Quote("user." + name) + " " + Quote(LinuxPath(path)));
        }

        private static string LinuxPath(string path)
        {
            return "/" + path.Replace('\\', '/').TrimStart('/');
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }
}
