namespace This.Modularity.Diagnostics
{
    public enum ActivationDiagnosticsUseCaseKeys
    {
        /// <summary>
        /// Key of the activation diagnostics use case.
        /// </summary>
        ActivationDiagnostics,

        /// <summary>
        /// The names the application uses for the same use case.
        /// </summary>
        Diagnostics = ActivationDiagnostics,
        DiagnosticsWindow = ActivationDiagnostics
    }
}
