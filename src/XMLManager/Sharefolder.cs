namespace XMLManager
{
    /// <summary>
    /// A share to scan: its server and its folder, either a share name or a full UNC path.
    /// </summary>
    public class Sharefolder
    {
        public string Server { get; set; }
        public string FolderPath { get; set; }
    }
}
