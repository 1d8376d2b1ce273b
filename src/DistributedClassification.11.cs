using System;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
    }
}
