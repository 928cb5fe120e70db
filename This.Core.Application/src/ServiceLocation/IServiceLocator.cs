namespace This.ServiceLocation
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Defines the service locator contract used by Prism.
    /// </summary>
    public interface IServiceLocator
    {
        /// <summary>
        /// Gets all instances of the specified service.
        /// </summary>
        /// <param name="serviceType">Type of object requested.</param>
        /// <returns>Sequence of service instance objects.</returns>
        IEnumerable<object> GetAllInstances(Type serviceType);

        /// <summary>
        /// When implemented by inheriting classes, this method will do the actual work of resolving
        /// all the requested service instances.
        /// </summary>
        /// <typeparam name="TService">Type of object requested.</typeparam>
        /// <returns>Sequence of service instance objects.</returns>
        IEnumerable<TService> GetAllInstances<TService>();

        /// <summary>
        /// Gets an instance of the service.
        /// </summary>
        /// <param name="serviceType">Type of instance requested.</param>
        /// <returns>The requested service instance.</returns>
        object GetInstance(Type serviceType);

        /// <summary>
        /// When implemented by inheriting classes, this method will do the actual work of
        /// resolving the requested service instance.
        /// </summary>
        /// <param name="serviceType">Type of instance requested.</param>
        /// <param name="key">Name of registered service you want. May be null.</param>
        /// <returns>The requested service instance.</returns>
        object GetInstance(Type serviceType, string key);

        /// <summary>
        /// Gets an instance of the service.
        /// </summary>
        /// <typeparam name="TService">Type of instance requested.</typeparam>
        /// <returns>The requested service instance.</returns>
        TService GetInstance<TService>();

        /// <summary>
        /// Gets an instance of the service, but returns null if there is an error resolving it.
        /// </summary>
        /// <typeparam name="TService">Type of instance requested.</typeparam>
        /// <returns>The requested service instance or null.</returns>
        TService TryGetInstance<TService>();

        /// <summary>
        /// When implemented by inheriting classes, this method will do the actual work of resolving
        /// the requested service instance.
        /// </summary>
        /// <typeparam name="TService">Type of instance requested.</typeparam>
        /// <param name="key">Name of registered service you want. May be null.</param>
        /// <returns>The requested service instance.</returns>
        TService GetInstance<TService>(string key);
    }
}
