/*
 * Applies an acrylic blur-behind accent to the window by copying an AccentPolicy into unmanaged
 * memory and passing its pointer to SetWindowCompositionAttribute for the window handle. The
 * accent is reapplied on load, on each slider change and on each BlurOpacity set, so the tint
 * always reflects the current blurOpacity. SetPosition copies a rectangle into the window bounds.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace DrameDor.Controls
{
	/// <summary>
	/// Interaction logic for BlurWindow.xaml
	/// </summary>
	public partial class BlurWindow : Window
	{
		[DllImport("user32.dll")]
		internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

		private uint blurOpacity;
		public double BlurOpacity 
		{
			get => blurOpacity;
			set
			{
				// The double is truncated to uint (153.7 becomes 153) and later shifted into the
				// top byte, so only 0 to 255 fits the alpha.
				blurOpacity = (uint)value;
				EnableBlur();
			} 
		}
		private readonly uint blurBackgroundColor = 0x990000;

		public BlurWindow()
		{
			DataContext = this;
			InitializeComponent();
		}

		public void EnableBlur()
		{
			var windowHelper = new WindowInteropHelper(this);

			// GradientColor puts the alpha in the top byte over the low 24 color bits, e.g.
			// blurOpacity 0x80 gives 0x80990000.
			var accent = new AccentPolicy
			{
				AccentState = AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND,
				GradientColor = (blurOpacity << 24) | (blurBackgroundColor & 0xFFFFFF)
			};

			var accentStructSize = Marshal.SizeOf(accent);

			var accentPtr = Marshal.AllocHGlobal(accentStructSize);
			Marshal.StructureToPtr(accent, accentPtr, false);

			var data = new WindowCompositionAttributeData
			{
				Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
				SizeOfData = accentStructSize,
				Data = accentPtr
			};

			SetWindowCompositionAttribute(windowHelper.Handle, ref data);

			Marshal.FreeHGlobal(accentPtr);
		}

		public void SetPosition(Rect rect)
		{
			Left = rect.Left;
			Top = rect.Top;
			Width = rect.Width;
			Height = rect.Height;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			EnableBlur();
		}

		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			EnableBlur();
		}
	}
}
