using System;
using System.Collections.Generic;
using Ninject;
using Ninject.Syntax;
using This.ServiceLocation;
using ActivationException = This.ServiceLocation.ActivationException;

namespace DrameDor.Services
{
    /// <summary>
    ///     Ninject implementation of the IServiceLocator interface
    /// </summary>
    public class ServiceLocatorAdapter : ServiceLocatorBase
    {
        private readonly StandardKernel compositionContainer;

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ServiceLocatorAdapter" /> class.
        /// </summary>
        /// <param name="compositionContainer">The composition container.</param>
        public ServiceLocatorAdapter(StandardKernel compositionContainer)
        {
            this.compositionContainer = compositionContainer;
        }

        /// <summary>
        ///     Resolve all services of a particular type
        /// </summary>
        /// <param name="serviceType">The type of the services to resolve</param>
        /// <returns>
        ///     An <see cref="IEnumerable{T}" /> of the resolved services
        /// </returns>
        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // Results are always copied into a fresh list, so callers get an empty list instead of
            // null.
            var returnValue = new List<object>();
            var rtnValue = compositionContainer.GetAll(serviceType);
            if (rtnValue != null) returnValue.AddRange(rtnValue);

            return returnValue;
        }

        /// <summary>
        ///     Resolve the service of a type and by key
        /// </summary>
        /// <param name="serviceType">Type of service to resolve</param>
        /// <param name="key">Key of service type to resolve</param>
        /// <returns>The requested service</returns>
        protected override object DoGetInstance(Type serviceType, string key)
        {
            // A null or empty key means an unnamed binding.
            var result = string.IsNullOrEmpty(key) ? compositionContainer.Get(serviceType) : compositionContainer.Get(serviceType, key);
            // Ninject usually throws on its own when a binding is missing; the null check turns a
            // null result into an ActivationException.
            return result ?? throw new ActivationException(FormatActivationExceptionMessage(new ActivationException("Export not found"), serviceType, key));
        }

        protected override object DoTryGetInstance(Type serviceType, string key)
        {
            // Unlike DoGetInstance, a service that cannot be resolved gives null here and does not
            // throw.
            object result = string.IsNullOrEmpty(key) ? (object)compositionContainer.TryGet(serviceType) : compositionContainer.TryGet(serviceType, key);
            return result;
        }
    }
}
