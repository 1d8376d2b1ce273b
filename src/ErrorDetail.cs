/*
 * Outcome flag and message that Connection methods fill through ref parameters; a new instance
 * starts as success with no message.
 */
namespace DistributionServer
{
    public class ErrorDetail
    {
        public ErrorDetail()
        {
            bIsSuccess = true;
            strErrorMessage = null;
        }
        public bool bIsSuccess { get; set; }

        public string strErrorMessage { get; set; }
    }
}
