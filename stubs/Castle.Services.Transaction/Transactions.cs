// Stand-in for Castle's transaction services: a small in-process transaction manager that keeps
// the real bookkeeping of each transaction's status and of the current one.
using System;
using System.Collections.Generic;

namespace Castle.Services.Transaction
{
    public enum TransactionMode
    {
        Unspecified,
        NotSupported,
        Requires,
        RequiresNew,
        Supported
    }

    public enum IsolationMode
    {
        Unspecified,
        Chaos,
        ReadCommitted,
        ReadUncommitted,
        RepeatableRead,
        Serializable
    }

    public enum TransactionStatus
    {
        NoTransaction,
        Active,
        Committed,
        RolledBack
    }

    [Serializable]
    public class TransactionException : Exception
    {
        public TransactionException(string message)
            : base(message)
        {
        }
    }

    public interface ITransaction
    {
        void Begin();
        void Commit();
        void Rollback();
        void SetRollbackOnly();
        bool IsRollbackOnlySet { get; }
        TransactionStatus Status { get; }
        IsolationMode IsolationMode { get; }
    }

    public interface ITransactionManager
    {
        ITransaction CreateTransaction(TransactionMode transactionMode, IsolationMode isolationMode, bool distributedTransaction);

        /// <summary>
        /// The innermost transaction created and not yet disposed, or null.
        /// </summary>
        ITransaction CurrentTransaction { get; }

        void Dispose(ITransaction transaction);
    }

    public class DefaultTransactionManager : ITransactionManager
    {
        private readonly List<ITransaction> _transactions = new List<ITransaction>();

        public ITransaction CurrentTransaction
        {
            get { return _transactions.Count == 0 ? null : _transactions[_transactions.Count - 1]; }
        }

        /// <summary>
        /// Returns null where no new transaction is wanted: NotSupported, Supported, and Requires
        /// (or Unspecified) while one is current, so that the call joins it.
        /// </summary>
        public ITransaction CreateTransaction(TransactionMode transactionMode, IsolationMode isolationMode, bool distributedTransaction)
        {
            if (transactionMode == TransactionMode.NotSupported || transactionMode == TransactionMode.Supported ||
                (transactionMode != TransactionMode.RequiresNew && CurrentTransaction != null))
            {
                return null;
            }

            var transaction = new Transaction(isolationMode);
            _transactions.Add(transaction);
            return transaction;
        }

        public void Dispose(ITransaction transaction)
        {
            _transactions.Remove(transaction);
        }

        private class Transaction : ITransaction
        {
            public Transaction(IsolationMode isolationMode)
            {
                IsolationMode = isolationMode;
            }

            public bool IsRollbackOnlySet { get; private set; }

            public TransactionStatus Status { get; private set; }

            public IsolationMode IsolationMode { get; private set; }

            public void Begin()
            {
                Move(TransactionStatus.NoTransaction, TransactionStatus.Active);
            }

            public void Commit()
            {
                if (IsRollbackOnlySet)
                {
                    throw new TransactionException("A transaction set as rollback-only can't be committed");
                }

                Move(TransactionStatus.Active, TransactionStatus.Committed);
            }

            public void Rollback()
            {
                Move(TransactionStatus.Active, TransactionStatus.RolledBack);
            }

            public void SetRollbackOnly()
            {
                IsRollbackOnlySet = true;
            }

            private void Move(TransactionStatus from, TransactionStatus to)
            {
                if (Status != from)
                {
                    throw new TransactionException(string.Format("A transaction {0} can't become {1}", Status, to));
                }

                Status = to;
            }
        }
    }
}
