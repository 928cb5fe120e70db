/*
 * Plain structs passed to the user32 SetWindowCompositionAttribute call, where the attribute data
 * points at an AccentPolicy copied into unmanaged memory.
 */
namespace DrameDor.Controls
{
	internal struct WindowCompositionAttributeData
	{
		public WindowCompositionAttribute Attribute { get; set; }
		public System.IntPtr Data { get; set; }
		public int SizeOfData { get; set; }
	}

	internal struct AccentPolicy
	{
		public AccentState AccentState { get; set; }
		public uint AccentFlags { get; set; }
		public uint GradientColor { get; set; }
		public uint AnimationId { get; set; }
	}
}
