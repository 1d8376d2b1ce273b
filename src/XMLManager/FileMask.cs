namespace XMLManager
{
    /// <summary>
    /// Which files a profile takes: Mode "Include Selected" or "Exclude Selected" applies the masks
    /// (any other mode takes all files), FileSizeLimit is in kilobytes (0 = no limit) and
    /// OCREnabled 1 reads images.
    /// </summary>
    public class FileMask
    {
        public string Mode { get; set; }
        public Masks Masks { get; set; } = new Masks();
        public int FileSizeLimit { get; set; }
        public int OCREnabled { get; set; }
    }
}
