namespace This.Modularity.Diagnostics
{
    public enum ActivationDiagnosticsRegionKeys
    {
        /// <summary>
        /// Key of the region for activation diagnostics.
        /// </summary>
        ActivationDiagnosticsRegion
    }
}
