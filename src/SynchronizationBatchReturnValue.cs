/*
 * Result of one synchronization call: item counts, a message and a flag, which the scheduled job
 * adds to its running totals.
 */
namespace Cymevex.Norravan.Plugins.Optimizely
{
    public class SynchronizationBatchReturnValue
    {
        public string NextPageUrl;

        public string Message;

        public int CheckedItemCount;

        public int ChangedItemCount;

        public int FailedItemCount;

        public bool FailedCallingCymeVex;
    }
}
