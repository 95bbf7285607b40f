using System.Windows;
using BraroTia.ViewModel;
using CommonServiceLocator;

namespace BraroTia
{
    public partial class App : Application
    {
        /// <summary>
        /// The container that ViewModelLocator fills.
        /// </summary>
        public static IServiceLocator Services => ServiceLocator.Current;

        /// <summary>
        /// Null when App.xaml declares no "Locator" resource, and Current is null before an App is
        /// created.
        /// </summary>
        public static ViewModelLocator Locator => (ViewModelLocator)Current.Resources["Locator"];
    }
}
