namespace This.Converter
{
	public enum VisibilityConversionMode
	{
		/// <summary>
		/// No param -> Hidden=Collapsed, Visible=Visible
		/// </summary>
		Collapsed,

		/// <summary>
		/// No param -> Hidden=Hidden, Visible=Visible
		/// </summary>
		Hidden,

		/// <summary>
		/// No param -> Hidden=Visible, Visible=Collapsed
		/// </summary>
		InvertedCollapsed,

		/// <summary>
		/// No param -> Hidden=Visible, Visible=Hidden
		/// </summary>
		InvertedHidden,
	}
}
