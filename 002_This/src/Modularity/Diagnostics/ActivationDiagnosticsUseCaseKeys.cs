namespace This.Modularity.Diagnostics
{
    public enum ActivationDiagnosticsUseCaseKeys
    {
        /// <summary>
        /// Key of the activation diagnostics use case.
        /// </summary>
        ActivationDiagnostics
    }
}
