namespace DistributionServer
{
    /// <summary>
    /// How a file's classification changed, as GetClassificationStatus reports it.
    /// </summary>
    public enum EClassificationStatus
    {
        None,
        Classify,
        Declassify,
        Reclassify
    }
}
