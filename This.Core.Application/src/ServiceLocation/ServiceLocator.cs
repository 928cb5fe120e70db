namespace This.ServiceLocation
{
    /// <summary>
    /// This class provides the ambient IServiceLocator for
    /// applications that use the Common Service Locator library.
    /// </summary>
    public static class ServiceLocator
    {
        private static ServiceLocatorProvider currentProvider;

        /// <summary>
        /// The current IServiceLocator instance.
        /// </summary>
        public static IServiceLocator Current
        {
            // currentProvider stays null until SetLocatorProvider runs, so reading Current earlier
            // throws NullReferenceException. Each read invokes the provider again.
            get { return currentProvider(); }
        }

        /// <summary>
        /// Used by an adapter to set the ServiceLocatorProvider for the
        /// ServiceLocator helper class.
        /// </summary>
        public static void SetLocatorProvider(ServiceLocatorProvider newProvider)
        {
            currentProvider = newProvider;
        }
    }
}
