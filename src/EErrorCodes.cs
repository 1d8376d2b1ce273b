namespace DistributionServer
{
    /// <summary>
    /// Share connection codes that still count as connected.
    /// </summary>
    public enum EErrorCodes
    {
        NoError = 0,
        MultipleConnection = 71,
        CredentialNotMatched = 1219
    }
}
