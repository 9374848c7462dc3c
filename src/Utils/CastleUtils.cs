/*
 * Locates the Windsor container for the aspects and resolves the transaction manager from it.
 * Under ASP.NET the container is read from the HttpApplication, which must implement
 * IContainerAccessor; elsewhere it is read from the CallContext slot named by
 * CONTAINER_STORAGE_KEY. Every lookup failure becomes an InvalidOperationException with setup
 * guidance. Nothing is cached, so each call repeats the lookup.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Web;
using Castle.Services.Transaction;
using Castle.Windsor;

namespace DDDProject.Aspects.Utils
{
    public static class CastleUtils
    {
        /// <summary>
        /// Key used to store the container inside the current thread context
        /// </summary>
        public const String CONTAINER_STORAGE_KEY = "Castle.ContainerStorageKey";
       
        /// <summary>
        /// Retrieve the WindsorContainer instance, handling the differences between 
        /// Web and non Web applications
        /// </summary>
        /// <returns><see cref="IWindsorContainer"/></returns>
        public static IWindsorContainer GetWindsorContainer()
        {
            IWindsorContainer windsorContainer = null;

            // A non-null HttpContext.Current selects the web path, even if a container was also
            // placed in CallContext.
            if (HttpContext.Current != null)
            {
                var accessor = HttpContext.Current.ApplicationInstance as IContainerAccessor;

                if (accessor == null)
                {
                    throw new InvalidOperationException(
                        "You must extend the HttpApplication in your web project and implement the IContainerAccessor to properly expose your container instance");
                }

                windsorContainer = accessor.Container;

                if (windsorContainer == null)
                {
                    throw new InvalidOperationException(
                        "The container seems to be unavailable (null) in your HttpApplication subclass");
                }
            }
            else
            {
                // A non-web host must call CallContext.SetData with this key on the current call
                // context before any aspect runs.
                object container = CallContext.GetData(CONTAINER_STORAGE_KEY);

                if (container != null)
                {
                    // An object of another type becomes null through the as cast and hits the same
                    // error as a missing entry.
                    windsorContainer = container as IWindsorContainer;
                }

                if (windsorContainer == null)
                {
                    throw new InvalidOperationException(
                        "The container seems to be unavailable in CallContext store. You must register your container in the CallContext store, with the " +
                        "DDDProject.Aspects.Utils.CastleUtils.CONTAINER_STORAGE_KEY");
                }
            }

            return windsorContainer;
        }

        /// <summary>
        /// Retrieve the TransactionManager from the container
        /// </summary>
        /// <returns></returns>
        public static ITransactionManager GetTransactionManager()
        {
            IWindsorContainer windsorContainer = GetWindsorContainer();

            ITransactionManager manager = null;

            try
            {
                manager = windsorContainer.Resolve<ITransactionManager>();
            }
            catch
            {
                // Every Resolve failure, not only a missing registration, is reported with this
                // message, and the original exception is discarded.
                throw new InvalidOperationException(
                    "It seems that the Castle Transaction Manager is not registered in your container.");
            }

            return manager;
        }
    }
}
