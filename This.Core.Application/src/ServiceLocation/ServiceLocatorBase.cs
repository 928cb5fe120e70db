using System;
using System.Collections.Generic;
using System.Linq;

namespace This.ServiceLocation
{
    /// <summary>
    /// Routes the members of <see cref="IServiceLocator"/> to the Do* methods an adapter
    /// overrides, and wraps their failures in <see cref="ActivationException"/>.
    /// </summary>
    public abstract class ServiceLocatorBase : IServiceLocator
    {
        public virtual IEnumerable<object> GetAllInstances(Type serviceType)
        {
            try
            {
                // Only exceptions thrown by this call are wrapped; a lazily built sequence that
                // fails while enumerated throws its own exception.
                return DoGetAllInstances(serviceType);
            }
            catch (Exception ex)
            {
                throw new ActivationException(FormatActivationExceptionMessage(ex, serviceType, null), ex);
            }
        }

        public virtual IEnumerable<TService> GetAllInstances<TService>()
        {
            // Cast throws InvalidCastException during enumeration if an element is not a TService.
            return GetAllInstances(typeof(TService)).Cast<TService>();
        }

        public virtual object GetInstance(Type serviceType)
        {
            return GetInstance(serviceType, null);
        }

        public virtual object GetInstance(Type serviceType, string key)
        {
            try
            {
                return DoGetInstance(serviceType, key);
            }
            catch (Exception ex)
            {
                throw new ActivationException(FormatActivationExceptionMessage(ex, serviceType, key), ex);
            }
        }

        public virtual TService GetInstance<TService>()
        {
            // The cast is outside the try, so a wrong-type result throws InvalidCastException
            // unwrapped.
            return (TService)GetInstance(typeof(TService), null);
        }

        public virtual TService GetInstance<TService>(string key)
        {
            return (TService)GetInstance(typeof(TService), key);
        }

        /// <summary>
        /// Null, not an exception, when the service can't be resolved.
        /// </summary>
        public virtual TService TryGetInstance<TService>()
        {
            // Every exception, including a failed cast, is swallowed; for a value type the result
            // is its default, such as zero.
            try
            {
                return (TService)DoTryGetInstance(typeof(TService), null);
            }
            catch (Exception)
            {
                return default(TService);
            }
        }

        protected abstract IEnumerable<object> DoGetAllInstances(Type serviceType);

        protected abstract object DoGetInstance(Type serviceType, string key);

        protected abstract object DoTryGetInstance(Type serviceType, string key);

        protected virtual string FormatActivationExceptionMessage(Exception actualException, Type serviceType, string key)
        {
            // A null key shows as empty: "Could not resolve 'Serilog.ILogger' with key '': ...".
            return $"Could not resolve '{serviceType}' with key '{key}': {actualException.Message}";
        }
    }
}
