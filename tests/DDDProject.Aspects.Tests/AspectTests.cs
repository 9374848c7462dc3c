/*
 * xUnit tests of the InjectComponent and UnitOfWork aspects and of the container lookup in
 * CastleUtils. Each test gets a fresh instance whose constructor registers
 * DefaultTransactionManager in a new container and stores it in the call context; Dispose clears
 * that slot and HttpContext.Current. Since that state is ambient and shared, test parallelization
 * is switched off for the assembly. Read and Invoke do the woven code's part, and each Service
 * method passes the current transaction to a lambda, so a test can capture it, act on it, and
 * check its status after the aspect has finished.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Web;
using Castle.MicroKernel.Registration;
using Castle.Services.Transaction;
using Castle.Windsor;
using DDDProject.Aspects.Transactions;
using DDDProject.Aspects.Utils;
using PostSharp.Laos;
using Xunit;
using Body = System.Func<Castle.Services.Transaction.ITransaction, object>;
using TransactionMode = DDDProject.Aspects.Transactions.TransactionMode;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDDProject.Aspects.Tests
{
    public class Part
    {
    }

    /// <summary>
    /// Implements IContainerAccessor so the request test can hang a container on the application
    /// instance that HttpContext exposes.
    /// </summary>
    public class Application : HttpApplication, IContainerAccessor
    {
        public IWindsorContainer Container { get; set; }
    }

    /// <summary>
    /// Each method hands its body the current transaction.
    /// </summary>
    public class Service
    {
        [InjectComponent]
        public Part Part;

        /// <summary>
        /// Preset, so the test can show that a non-null field is read back as it is, with no
        /// container lookup; string is never registered.
        /// </summary>
        [InjectComponent]
        public string Filled = "filled";

        /// <summary>
        /// IDisposable is never registered, so reading this field must fail with a message that
        /// names the type.
        /// </summary>
        [InjectComponent]
        public IDisposable Missing;

        [UnitOfWork]
        public object Run(Body body)
        {
            return body(CastleUtils.GetTransactionManager().CurrentTransaction);
        }

        [UnitOfWork(TransactionMode.NotSupported)]
        public object RunUnsupported(Body body)
        {
            return body(CastleUtils.GetTransactionManager().CurrentTransaction);
        }

        [UnitOfWork(IsolationLevel.Serializable, TransactionMode.RequiresNew)]
        public object RunNew(Body body)
        {
            return body(CastleUtils.GetTransactionManager().CurrentTransaction);
        }
    }

    /// <summary>
    /// Hands out transactions already begun, so that the aspect's own Begin fails.
    /// </summary>
    public class BegunTransactionManager : ITransactionManager
    {
        /// <summary>
        /// Delegates to a DefaultTransactionManager so the stack of current transactions works as
        /// usual; only the extra Begin differs.
        /// </summary>
        private readonly DefaultTransactionManager _manager = new DefaultTransactionManager();

        public ITransaction CurrentTransaction
        {
            get { return _manager.CurrentTransaction; }
        }

        public ITransaction CreateTransaction(Castle.Services.Transaction.TransactionMode transactionMode, IsolationMode isolationMode, bool distributedTransaction)
        {
            ITransaction transaction = _manager.CreateTransaction(transactionMode, isolationMode, distributedTransaction);
            // Status is now Active, so the aspect's own Begin, which moves NoTransaction to
            // Active, throws TransactionException.
            transaction.Begin();
            return transaction;
        }

        public void Dispose(ITransaction transaction)
        {
            _manager.Dispose(transaction);
        }
    }

    public class AspectTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new AspectTests for each test, so registrations made in one test never
        /// reach another.
        /// </summary>
        private readonly WindsorContainer _container = new WindsorContainer();
        private readonly Service _service = new Service();

        public AspectTests()
        {
            _container.Register(Component.For<ITransactionManager>().ImplementedBy<DefaultTransactionManager>());
            CallContext.SetData(CastleUtils.CONTAINER_STORAGE_KEY, _container);
        }

        public void Dispose()
        {
            // Without this, the next test or an HttpContext-based lookup could find a leftover
            // container.
            CallContext.FreeNamedDataSlot(CastleUtils.CONTAINER_STORAGE_KEY);
            HttpContext.Current = null;
        }

        // The woven code's part, as PostSharp's weaver would write it.
        private object Read(string fieldName)
        {
            var field = typeof(Service).GetField(fieldName);
            var eventArgs = new FieldAccessEventArgs(_service, field);
            field.GetCustomAttribute<InjectComponentAttribute>().OnGetValue(eventArgs);
            return eventArgs.ExposedFieldValue;
        }

        /// <summary>
        /// Typed as Func&lt;Body, object&gt; so a method group such as _service.Run converts to it;
        /// method.Method is then the Service method carrying the attribute.
        /// </summary>
        private static object Invoke(Func<Body, object> method, Body body)
        {
            var eventArgs = new MethodInvocationEventArgs(method, new object[] { body });
            method.Method.GetCustomAttribute<UnitOfWorkAttribute>().OnInvocation(eventArgs);
            return eventArgs.ReturnValue;
        }

        [Fact]
        public void NullFieldReadsAsTheResolvedComponentOnce()
        {
            // Transient, so every resolve would give a new Part; the Assert.Same on the second
            // read proves the field was written once and not resolved again.
            _container.Register(Component.For<Part>().LifestyleTransient());
            var part = Read("Part");
            Assert.IsType<Part>(part);
            Assert.Same(part, _service.Part);
            Assert.Same(part, Read("Part"));
        }

        [Fact]
        public void FilledFieldReadsAsItsValueWithoutTheContainer()
        {
            Assert.Equal("filled", Read("Filled"));
        }

        [Fact]
        public void UnregisteredFieldTypeIsNamed()
        {
            var e = Assert.Throws<InvalidOperationException>(() => Read("Missing"));
            Assert.Contains("System.IDisposable", e.Message);
        }

        [Fact]
        public void UnitOfWorkReturnsTheValueAndCommits()
        {
            ITransaction transaction = null;
            Assert.Equal(42, Invoke(_service.Run, t => { transaction = t; return 42; }));
            Assert.Equal(TransactionStatus.Committed, transaction.Status);
            // Null afterwards means the aspect disposed its transaction from the manager once it
            // had committed.
            Assert.Null(CastleUtils.GetTransactionManager().CurrentTransaction);
        }

        [Fact]
        public void UnitOfWorkRollsBackWhenMarkedRollbackOnlyOrWhenTheMethodThrows()
        {
            ITransaction marked = null, failed = null;
            // Marks the transaction and returns normally; the next line throws instead. Both paths
            // are expected to end RolledBack.
            Invoke(_service.Run, t => { (marked = t).SetRollbackOnly(); return null; });
            Assert.Throws<ApplicationException>(() => Invoke(_service.Run, t => { failed = t; throw new ApplicationException(); }));
            Assert.Equal(TransactionStatus.RolledBack, marked.Status);
            Assert.Equal(TransactionStatus.RolledBack, failed.Status);
        }

        [Fact]
        public void NotSupportedRunsWithoutTransaction()
        {
            // NotSupported makes CreateTransaction return null, so the body sees no transaction
            // and returns 7.
            Assert.Equal(7, Invoke(_service.RunUnsupported, t => t == null ? 7 : 0));
        }

        [Fact]
        public void RequiresNewInsideAnotherUnitOfWorkGetsItsOwnSerializableTransaction()
        {
            ITransaction outer = null, inner = null;
            // The outer call uses the default mode and the inner call RequiresNew, so the manager
            // stacks a second transaction. Once the inner one is disposed, the outer one is
            // current again and can still commit.
            Invoke(_service.Run, t => { outer = t; return Invoke(_service.RunNew, n => inner = n); });
            Assert.NotSame(outer, inner);
            Assert.Equal(IsolationMode.Serializable, inner.IsolationMode);
            Assert.Equal(TransactionStatus.Committed, outer.Status);
        }

        [Fact]
        public void FailedBeginOrCommitReachesTheCallerAsItIs()
        {
            // The body rolls back itself, so the aspect's Commit finds status RolledBack rather
            // than Active, and the TransactionException reaches the caller unwrapped.
            Assert.Throws<TransactionException>(() => Invoke(_service.Run, t => { t.Rollback(); return null; }));
            var manager = new BegunTransactionManager();
            // IsDefault makes this instance win over the manager registered in the constructor.
            _container.Register(Component.For<ITransactionManager>().Instance(manager).IsDefault());
            Assert.Throws<TransactionException>(() => Invoke(_service.Run, t => null));
            // Even though Begin failed, the transaction must have been disposed from the manager.
            Assert.Null(manager.CurrentTransaction);
        }

        [Fact]
        public void MissingContainerOrTransactionManagerThrows()
        {
            // A value that is not a container, an empty slot, and a container without
            // ITransactionManager each give InvalidOperationException.
            CallContext.SetData(CastleUtils.CONTAINER_STORAGE_KEY, "no container");
            Assert.Throws<InvalidOperationException>(() => CastleUtils.GetWindsorContainer());
            CallContext.FreeNamedDataSlot(CastleUtils.CONTAINER_STORAGE_KEY);
            Assert.Throws<InvalidOperationException>(() => CastleUtils.GetWindsorContainer());
            CallContext.SetData(CastleUtils.CONTAINER_STORAGE_KEY, new WindsorContainer());
            Assert.Throws<InvalidOperationException>(() => CastleUtils.GetTransactionManager());
        }

        [Fact]
        public void InsideARequestTheContainerIsTheApplications()
        {
            var application = new Application { Container = new WindsorContainer() };
            // With a current request, the lookup is expected to take the application's container
            // even though the call context still holds _container.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current.ApplicationInstance = application;
            Assert.Same(application.Container, CastleUtils.GetWindsorContainer());
            // A null container, or an application that is not an IContainerAccessor, must throw
            // rather than fall back to the call context.
            application.Container = null;
            Assert.Throws<InvalidOperationException>(() => CastleUtils.GetWindsorContainer());
            HttpContext.Current.ApplicationInstance = new HttpApplication();
            Assert.Throws<InvalidOperationException>(() => CastleUtils.GetWindsorContainer());
        }
    }
}
