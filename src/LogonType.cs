namespace DistributionServer
{
    /// <summary>
    /// LogonUser logon type: new credentials apply to outbound network access only.
    /// </summary>
    public enum LogonType
    {
        LOGON32_LOGON_NEW_CREDENTIALS = 9
    }
}
