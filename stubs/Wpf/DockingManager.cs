// Stand-in for AvalonDock (a docking UI, not served by the registry): a plain content host that applies
// a theme's resource dictionary.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AvalonDock.Themes
{
    public abstract class Theme
    {
        public abstract Uri GetResourceUri();
    }
}

namespace AvalonDock
{
    public class DockingManager : ContentControl
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.Register(nameof(Theme), typeof(Themes.Theme), typeof(DockingManager),
                new PropertyMetadata(null, OnThemeChanged));

        public DockingManager()
        {
            // A theme's control colour, once it is applied.
            SetResourceReference(BackgroundProperty, SystemColors.ControlBrushKey);
        }

        public Themes.Theme Theme
        {
            get { return (Themes.Theme)GetValue(ThemeProperty); }
            set { SetValue(ThemeProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }

        private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var resources = ((DockingManager)d).Resources.MergedDictionaries;
            resources.Clear();
            if (e.NewValue is Themes.Theme theme)
            {
                resources.Add(new ResourceDictionary { Source = theme.GetResourceUri() });
            }
        }
    }
}
