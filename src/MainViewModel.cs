using GalaSoft.MvvmLight;

namespace BraroTia.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once per view model; every read returns that instance.
        /// </summary>
        public Vs2013DarkTheme VS2013DarkTheme { get; } = new Vs2013DarkTheme();


    }
}
