/*
 * Loads the main-page logo from an application pack resource, building a new BitmapImage on each
 * call.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CellTool
{
    /// <summary>主页 Logo：取自项目资源 Assets/logo.png（目前为透明占位图）。</summary>
    public static class Logo
    {
        public static ImageSource Image()
            => new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute));
    }
}
