using System;

namespace BraroTia.ViewModel
{
    public class Vs2013DarkTheme : AvalonDock.Themes.Theme
    {

        public override Uri GetResourceUri()
        {
            // Relative pack URI to the dark resource dictionary in the AvalonDock VS2013 themes
            // assembly.
            return new Uri("/AvalonDock.Themes.VS2013;component/DarkTheme.xaml", UriKind.Relative);
        }
    }
}
