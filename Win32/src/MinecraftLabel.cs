/*
 * Label preset with the app's "Mojangles" style, size 26, a fixed dark grey colour and centred
 * alignment, used for shared text such as the context menu entries.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Win32
{
    internal class MinecraftLabel : Label
    {
        public MinecraftLabel()
        {
            this.FontSize = 26;

            // If the resource is missing or is not a Style, the as cast yields null.
            this.Style = Application.Current.Resources["Mojangles"] as Style; 

            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);

            // Set after Style, so this local value overrides any foreground the style sets.
            this.Foreground = new SolidColorBrush(Color.FromArgb(255, 65, 62, 62));
            this.HorizontalAlignment = HorizontalAlignment.Center;
        }
    }
}
