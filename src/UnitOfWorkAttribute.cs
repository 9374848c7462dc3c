/*
 * Wraps each call to a decorated method in a Castle transaction. The constructors turn this
 * project's IsolationLevel and TransactionMode values into Castle's IsolationMode and
 * TransactionMode and keep them in readonly fields. OnInvocation then asks the transaction
 * manager, resolved through CastleUtils, for a transaction with those settings, runs the method
 * inside it, and commits or rolls back. Once a transaction exists it is handed back to the manager
 * for disposal on every path. When the manager returns no transaction, the method runs with none.
 */
using System;
using System.Reflection;
using DDDProject.Aspects.Transactions;
using DDDProject.Aspects.Utils;
using Castle.Services.Transaction;
using log4net;
using PostSharp.Laos;
using IsolationLevel=DDDProject.Aspects.Transactions.IsolationLevel;
using TransactionMode=DDDProject.Aspects.Transactions.TransactionMode;

namespace DDDProject.Aspects
{
    [Serializable]
    public class UnitOfWorkAttribute : OnMethodInvocationAspect
    {
        private readonly IsolationMode _isolationMode;
        private readonly Castle.Services.Transaction.TransactionMode _transactionMode;

        protected static readonly ILog logger = LogManager.GetLogger(typeof (UnitOfWorkAttribute));

        /// <summary>
        /// With no arguments, both isolation and mode map to Castle's Unspecified members.
        /// </summary>
        public UnitOfWorkAttribute()
            : this(IsolationLevel.Unspecified, TransactionMode.Unspecified)
        {
        }

        public UnitOfWorkAttribute(TransactionMode transactionMode)
            : this(IsolationLevel.Unspecified, transactionMode)
        {
        }

        public UnitOfWorkAttribute(IsolationLevel isolationLevel, TransactionMode transactionMode)
        {
            // A value outside the listed members falls to default and leaves the field at its
            // type's zero value, since a readonly field can only be assigned in the constructor.
            switch (isolationLevel)
            {
                case IsolationLevel.ReadCommitted:
                    _isolationMode = IsolationMode.ReadCommitted;
                    break;
                case IsolationLevel.Chaos:
                    _isolationMode = IsolationMode.Chaos;
                    break;
                case IsolationLevel.ReadUncommitted:
                    _isolationMode = IsolationMode.ReadUncommitted;
                    break;
                case IsolationLevel.RepeatableRead:
                    _isolationMode = IsolationMode.RepeatableRead;
                    break;
                case IsolationLevel.Serializable:
                    _isolationMode = IsolationMode.Serializable;
                    break;
                case IsolationLevel.Unspecified:
                    _isolationMode = IsolationMode.Unspecified;
                    break;
                default:
                    break;
            }

            switch (transactionMode)
            {
                case TransactionMode.NotSupported:
                    _transactionMode = Castle.Services.Transaction.TransactionMode.NotSupported;
                    break;
                case TransactionMode.Requires:
                    _transactionMode = Castle.Services.Transaction.TransactionMode.Requires;
                    break;
                case TransactionMode.RequiresNew:
                    _transactionMode = Castle.Services.Transaction.TransactionMode.RequiresNew;
                    break;
                case TransactionMode.Supported:
                    _transactionMode = Castle.Services.Transaction.TransactionMode.Supported;
                    break;
                case TransactionMode.Unspecified:
                    _transactionMode = Castle.Services.Transaction.TransactionMode.Unspecified;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This method is invoked every time a method that is decorated with the current attribute
        /// (or in a class decorated by this attribute) is invoked.
        /// 
        /// Our implementation will handle the transaction handling for the database.
        /// </summary>
        /// <param name="eventArgs">The method arguments, return value, etc</param>
        public override void OnInvocation(MethodInvocationEventArgs eventArgs)
        {
            ITransactionManager manager = CastleUtils.GetTransactionManager();

            // The third argument is passed as false. A null result is handled just below by
            // running the method with no transaction, and the try/finally is never entered, so
            // nothing is disposed.
            ITransaction transaction = manager.CreateTransaction(_transactionMode, _isolationMode, false);

            if (transaction == null)
            {
                eventArgs.Proceed();
                return;
            }

            // Set before the rollback-only Rollback so the TargetInvocationException handler does
            // not roll the same transaction back a second time.
            bool rolledBack = false;

            try
            {
                transaction.Begin();
                eventArgs.Proceed();

                // If the transaction was set as "RollBackOnly", it is rolled back.
                if (transaction.IsRollbackOnlySet)
                {
                    logger.DebugFormat("Rolling back transaction {0}", transaction.GetHashCode());
                    rolledBack = true;
                    transaction.Rollback();
                }
                else
                {
                    logger.DebugFormat("Committing back transaction {0}", transaction.GetHashCode());
                    transaction.Commit();
                }
            }
            catch (TransactionException transEx)
            {
                // Failures from Begin, Commit or Rollback are logged and rethrown as they are; no
                // further rollback is attempted.
                if (logger.IsFatalEnabled)
                {
                    logger.Fatal("Fatal error during transaction processing", transEx);
                }
                throw;
            }
            catch (TargetInvocationException e)
            {
                // Handles a target failure that surfaces as TargetInvocationException. Unless the
                // rollback-only path already ran, the transaction is rolled back, then the inner
                // exception is rethrown so callers see the method's own exception type. Exceptions
                // of other types get no rollback here and only pass through finally.
                if (!rolledBack)
                {
                    // The placeholders {2}.{1} print the declaring type and then the method, for
                    // example OrderService.Save.
                    logger.DebugFormat("Rolling back transaction {0} due to exception on method {2}.{1}",
                                       transaction.GetHashCode(),
                                       eventArgs.Delegate.Method.Name,
                                       eventArgs.Delegate.Method.DeclaringType.Name);

                    transaction.Rollback();
                }

                // Throwing the inner exception this way starts its stack trace afresh from this
                // line.
                throw e.InnerException;
            }
            finally
            {
                // Runs on every path once the transaction is created: commit, rollback, a failed
                // Begin and rethrow.
                manager.Dispose(transaction);
            }
        }
    }
}
