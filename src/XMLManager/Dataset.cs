using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// What a profile scans: the component ("windows", "netapp", "linux", "unix", "wincluster"),
    /// the "domain\user" account with its encrypted password, and the share folders.
    /// </summary>
    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public List<Sharefolder> Sharefolders { get; set; } = new List<Sharefolder>();
    }
}
