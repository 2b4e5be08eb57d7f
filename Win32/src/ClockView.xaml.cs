/*
 * Shows the in-game time as one 16x16 frame cut from the vertical 64-frame strip in the ClockImage
 * resource. OnTimeResponse stores the time and picks a frame. The cropped bitmap is rebuilt only
 * when the frame changes, while the tooltip always shows the raw time.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

using CompanionApp;

namespace Win32
{
    public partial class ClockView : System.Windows.Controls.UserControl, IClockView
    {
        public ClockView()
        {
            InitializeComponent();
        }

        public void OnTimeResponse(TimeResponse response, TimeRequest request)
        {
            mTime = response.Time;
            UpdateClock();
        }

        private void UpdateClock()
        {
            int frame = GetCurrentFrame();
            // mLastFrame starts at -1, so the first update always draws a frame.
            if (frame != mLastFrame)
            {
                // get this from App.xaml
                BitmapImage image = Application.Current.Resources["ClockImage"] as BitmapImage;

                // make frame rectange
                Int32Rect rect = GetFrameRect(frame);

                CroppedBitmap bitmap = new CroppedBitmap(image, rect);

                // Update the photos
                ClockImageControl.Source = bitmap;

                mLastFrame = frame;
            }

            ClockImageControl.ToolTip = mTime.ToString();
        }

        private Int32Rect GetFrameRect(int frame)
        {
            Int32Rect rect = new Int32Rect();
            rect.Width = CLOCKIMAGE_WIDTH;
            rect.Height = CLOCKIMAGE_HEIGHT;
            rect.X = 0;
            // Frame n starts at y = n * 16, so the strip needs 64 * 16 = 1024 pixels of height.
            rect.Y = frame * CLOCKIMAGE_HEIGHT;

            return rect;
        }

        private int GetCurrentFrame()
        {
            // Worked example: time 0 gives 0 + 48 = frame 48. Time 6000 gives 0.25 * 64 = 16, then
            // 16 + 48 = 64, and 64 % 64 = frame 0. Time 18000 gives 48 + 48 = 96, which is frame
            // 32. Times past 24000 wrap through the modulo.
            return (int)((mTime / TIME_IN_A_DAY * TILE_COUNT) + CLOCK_FRAME_OFFSET) % TILE_COUNT;
        }

        private const int CLOCKIMAGE_WIDTH = 16;
        private const int CLOCKIMAGE_HEIGHT = 16;
        private const int TILE_COUNT = 64;
        private const int CLOCK_FRAME_OFFSET = 48;
        private const float TIME_IN_A_DAY = 24000.0f;
        private int mTime;
        private int mLastFrame = -1;
    }
}
