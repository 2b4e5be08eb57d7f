/*
 * Shows the map cursor's coordinates in one label. Set shows the three values as a Vector3D, and
 * Clear puts back a fixed placeholder text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using CompanionApp;

namespace Win32
{
    public partial class MapCoordinatesView : UserControl, IMapCoordinatesView
    {
        public MapCoordinatesView()
        {
            InitializeComponent();
        }

        void IMapCoordinatesView.Set(float x, float y, float z)
        {
            MapCoordinates.Content = new Vector3D(x, y, z);
        }

        void IMapCoordinatesView.Clear()
        {
            MapCoordinates.Content = "X,Y,Z";
        }

    }
}
