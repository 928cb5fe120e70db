namespace This.ServiceLocation
{
    #region Using Directives

    #endregion

    /// <summary>
    /// Delegate for getting the current IServiceLocator instance.
    /// </summary>
    /// <returns>Returns the current <see cref="IServiceLocator"/> instance to use.</returns>
    public delegate IServiceLocator ServiceLocatorProvider();
}
