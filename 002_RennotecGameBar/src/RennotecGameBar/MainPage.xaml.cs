/*
 * Code-behind for a page whose constructor only loads its XAML-defined content.
 */
namespace RennotecGameBar
{
    using Windows.UI.Xaml.Controls;

    public sealed partial class MainPage : Page
    {
        public MainPage()
        {
            this.InitializeComponent();
        }
    }
}
