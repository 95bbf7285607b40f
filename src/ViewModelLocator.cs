/*
 * Sets up the application's objects in the SimpleIoc container and hands them to views through
 * properties. The constructor points the common service locator at SimpleIoc and stores the UI
 * dispatcher. It then registers logging, session, language and data services, the requester types
 * and the view models. Each property resolves from the container when read, and SimpleIoc returns
 * one shared default instance per type, so every binding to a property gets the same object.
 */
using System.Windows;
using Beldebex.Communication.Sessions;
using Beldebex.Extention;
using Beldebex.Extention.Classes;
using Beldebex.Language;
using Beldebex.Machine.Requesters;
using BraroTia.DataServices;
using BraroTia.ViewModel.Settings;
using CommonServiceLocator;
using Extention.Debug;
using GalaSoft.MvvmLight.Ioc;

namespace BraroTia.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // This must run before any property getter or the requester array factory calls
            // ServiceLocator.Current, since all of them resolve through it.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Reads Application.Current, so the locator can only be built while a WPF application
            // is running.
            AppEx.CurrentDispatcher = Application.Current.Dispatcher;

            // The factory runs on the first ILog resolve and captures whatever Program.Log holds
            // at that moment.
            SimpleIoc.Default.Register<ILog>(() => Program.Log);
            SimpleIoc.Default.Register<SessionManager>();
            SimpleIoc.Default.Register<ConstValues>();
            SimpleIoc.Default.Register<LanguageManager>();
            SimpleIoc.Default.Register<IDataService, AccessDataService>();

            SimpleIoc.Default.Register<RequesterV0_3>();
            SimpleIoc.Default.Register<RequesterV0_4>();
            SimpleIoc.Default.Register<RequesterOld3150>();
            SimpleIoc.Default.Register<RequesterV2>();
            SimpleIoc.Default.Register<RequesterV10>();
            SimpleIoc.Default.Register<RequesterV11>();
            // The array keeps this element order (V2, V10, V11, V0_3, V0_4, Old3150) for anything
            // that iterates Requesters. Each element is the shared instance registered above, so
            // the concrete registrations must exist before the array is first resolved.
            SimpleIoc.Default.Register(() => new IRequester[]
            {
                ServiceLocator.Current.GetInstance<RequesterV2>(),
                ServiceLocator.Current.GetInstance<RequesterV10>(),
                ServiceLocator.Current.GetInstance<RequesterV11>(),
                ServiceLocator.Current.GetInstance<RequesterV0_3>(),
                ServiceLocator.Current.GetInstance<RequesterV0_4>(),
                ServiceLocator.Current.GetInstance<RequesterOld3150>(),
            });

            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<MenuViewModel>();
            SimpleIoc.Default.Register<ChartViewModel>();
            SimpleIoc.Default.Register<DevicesViewModel>();
            SimpleIoc.Default.Register<DetailViewModel>();
            SimpleIoc.Default.Register<SettingViewModel>();
            SimpleIoc.Default.Register<MqttViewModel>();
            SimpleIoc.Default.Register<ReadingViewModel>();
        }

        public IRequester[] Requesters => ServiceLocator.Current.GetInstance<IRequester[]>();
        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();
        public MenuViewModel Menu => ServiceLocator.Current.GetInstance<MenuViewModel>();
        public ChartViewModel Chart => ServiceLocator.Current.GetInstance<ChartViewModel>();
        public DevicesViewModel Devices => ServiceLocator.Current.GetInstance<DevicesViewModel>();
        public DetailViewModel Detail => ServiceLocator.Current.GetInstance<DetailViewModel>();
        public SettingViewModel Setting => ServiceLocator.Current.GetInstance<SettingViewModel>();
        public ConstValues ConstValues => ServiceLocator.Current.GetInstance<ConstValues>();
        public MqttViewModel Mqtt => ServiceLocator.Current.GetInstance<MqttViewModel>();
        public ReadingViewModel Reading => ServiceLocator.Current.GetInstance<ReadingViewModel>();

        public static void Cleanup()
        { }
    }
}
