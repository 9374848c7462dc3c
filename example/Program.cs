/*
 * Registers a transaction manager and a greeter in a Windsor container, stores the container in
 * the call context, and then drives Orders by hand through its aspects, printing what each step
 * left behind. ReadField and Invoke do the woven code's part: each builds the PostSharp event args
 * and calls the attribute's handler itself. The container must be stored before either helper
 * runs, because the aspects and the Orders methods both reach the transaction manager through
 * CastleUtils. The tests show that CastleUtils throws when that call-context slot is empty.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using Castle.MicroKernel.Registration;
using Castle.Services.Transaction;
using Castle.Windsor;
using DDDProject.Aspects;
using DDDProject.Aspects.Transactions;
using DDDProject.Aspects.Utils;
using PostSharp.Laos;
using TransactionMode = DDDProject.Aspects.Transactions.TransactionMode;

namespace Example
{
    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            return "Hello, " + name;
        }
    }

    public class Orders
    {
        [InjectComponent]
        public IGreeter greeter;

        /// <summary>
        /// Public so Main can read the status after a call returns; each method overwrites it with
        /// whatever transaction was current inside its body.
        /// </summary>
        public ITransaction transaction;

        /// <summary>
        /// RequiresNew with Serializable: the tests expect such a method to get a transaction of
        /// its own, even when called inside another unit of work.
        /// </summary>
        [UnitOfWork(IsolationLevel.Serializable, TransactionMode.RequiresNew)]
        public int Total(int quantity)
        {
            transaction = CastleUtils.GetTransactionManager().CurrentTransaction;
            // With quantity 7 this gives 21, returned through eventArgs.ReturnValue.
            return quantity * 3;
        }

        [UnitOfWork]
        public void Cancel()
        {
            transaction = CastleUtils.GetTransactionManager().CurrentTransaction;
            // The tests expect a rollback-only transaction to end RolledBack when the method
            // returns normally, rather than failing on commit.
            transaction.SetRollbackOnly();
        }

        [UnitOfWork]
        public void Fail()
        {
            transaction = CastleUtils.GetTransactionManager().CurrentTransaction;
            // The caller catches ApplicationException itself, not TargetInvocationException, even
            // though Proceed calls through DynamicInvoke. The tests expect the unit of work to
            // pass the original exception out after rolling back.
            throw new ApplicationException("out of stock");
        }
    }

    public static class Program
    {
        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            var container = new WindsorContainer();
            container.Register(Component.For<ITransactionManager>().ImplementedBy<DefaultTransactionManager>(),
                               Component.For<IGreeter>().ImplementedBy<Greeter>());
            CallContext.SetData(CastleUtils.CONTAINER_STORAGE_KEY, container);

            // What PostSharp's woven code would do on each read of the field and call of the methods.
            var orders = new Orders();
            var field = typeof(Orders).GetField("greeter");
            var first = ReadField(orders, field);
            // The tests expect the first read to store the resolved component in the field, so the
            // second read returns the same instance.
            Console.WriteLine("greeter: {0}, same instance: {1}", first, first == ReadField(orders, field));

            // Arguments are evaluated left to right, so Invoke has run and set orders.transaction
            // before its Status is read; in the other order the field would still be null.
            Console.WriteLine("Total(7) = {0}, {1}", Invoke(new Func<int, int>(orders.Total), 7), orders.transaction.Status);
            Invoke(new Action(orders.Cancel));
            Console.WriteLine("Cancel(): {0}", orders.transaction.Status);
            try
            {
                Invoke(new Action(orders.Fail));
            }
            catch (ApplicationException e)
            {
                Console.WriteLine("Fail(): {0}: {1}, {2}", e.GetType().Name, e.Message, orders.transaction.Status);
            }
        }

        /// <summary>
        /// The event args start with the field's stored value as the exposed value; OnGetValue may
        /// replace it, and the read returns whatever it leaves there.
        /// </summary>
        private static object ReadField(object instance, FieldInfo field)
        {
            var eventArgs = new FieldAccessEventArgs(instance, field);
            field.GetCustomAttribute<InjectComponentAttribute>().OnGetValue(eventArgs);
            return eventArgs.ExposedFieldValue;
        }

        /// <summary>
        /// For an Action delegate the return value stays null.
        /// </summary>
        private static object Invoke(Delegate method, params object[] arguments)
        {
            var eventArgs = new MethodInvocationEventArgs(method, arguments);
            method.Method.GetCustomAttribute<UnitOfWorkAttribute>().OnInvocation(eventArgs);
            return eventArgs.ReturnValue;
        }
    }
}
