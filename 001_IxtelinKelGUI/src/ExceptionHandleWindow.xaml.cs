/*
 * WPF window whose constructor only loads its XAML-defined content through InitializeComponent.
 */
using System.Windows;


namespace Ixtelin.Kel.GUI
{
	public partial class ExceptionHandleWindow : Window
	{
		public ExceptionHandleWindow()
		{
			this.InitializeComponent();
		}
	}
}
