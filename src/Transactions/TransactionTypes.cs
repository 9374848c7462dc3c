/*
 * Library-neutral isolation and transaction mode choices that UnitOfWorkAttribute maps one-to-one
 * onto Castle's transaction enums.
 */
namespace DDDProject.Aspects.Transactions
{
    public enum IsolationLevel
    {
        ReadCommitted,
        ReadUncommitted,
        RepeatableRead,
        Serializable,
        Chaos,
        Unspecified
    }

    public enum TransactionMode
    {
        Requires,
        RequiresNew,
        NotSupported,
        Supported,
        Unspecified
    }
}
