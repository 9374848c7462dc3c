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

        [InjectComponent]
        public string Filled = "filled";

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

    public class AspectTests : IDisposable
    {
        private readonly WindsorContainer _container = new WindsorContainer();
        private readonly Service _service = new Service();

        public AspectTests()
        {
            _container.Register(Component.For<ITransactionManager>().ImplementedBy<DefaultTransactionManager>());
            CallContext.SetData(CastleUtils.CONTAINER_STORAGE_KEY, _container);
        }

        public void Dispose()
        {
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

        private static object Invoke(Func<Body, object> method, Body body)
        {
            var eventArgs = new MethodInvocationEventArgs(method, new object[] { body });
            method.Method.GetCustomAttribute<UnitOfWorkAttribute>().OnInvocation(eventArgs);
            return eventArgs.ReturnValue;
        }

        [Fact]
        public void UnitOfWorkReturnsTheValueAndCommits()
        {
            ITransaction transaction = null;
            Assert.Equal(42, Invoke(_service.Run, t => { transaction = t; return 42; }));
            Assert.Equal(TransactionStatus.Committed, transaction.Status);
            Assert.Null(CastleUtils.GetTransactionManager().CurrentTransaction);
        }
    }
}
