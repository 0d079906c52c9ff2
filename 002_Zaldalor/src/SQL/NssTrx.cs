/*
 * Carries a Spring transaction status that only this assembly can set.
 */
using Spring.Transaction;

namespace Zaldalor.SQL
{
    public class NssTrx
    {
        public ITransactionStatus ITS { get; internal set; }
    }
}
