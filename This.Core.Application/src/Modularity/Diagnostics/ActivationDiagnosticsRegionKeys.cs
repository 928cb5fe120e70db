namespace This.Modularity.Diagnostics
{
    public enum ActivationDiagnosticsRegionKeys
    {
        /// <summary>
        /// Key of the region for activation diagnostics.
        /// </summary>
        ActivationDiagnosticsRegion,

        /// <summary>
        /// The diagnostics window's region, which shows the diagnostics view.
        /// </summary>
        DiagnosticsRegion = ActivationDiagnosticsRegion,

        /// <summary>
        /// A region inside the diagnostics panel; the region list hides it like the others.
        /// </summary>
        DiagnosticsContentRegion
    }
}
