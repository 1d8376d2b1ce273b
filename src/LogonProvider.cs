namespace DistributionServer
{
    /// <summary>
    /// LogonUser logon provider.
    /// </summary>
    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0
    }
}
