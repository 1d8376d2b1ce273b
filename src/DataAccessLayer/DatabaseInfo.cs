namespace DataAccessLayer
{
    /// <summary>
    /// Connection settings of the central database, as ReadDBInfo reads them from the profile or
    /// from dbinfo.dat.
    /// </summary>
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
    }
}
