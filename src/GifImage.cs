/*
 * A WPF Image that decodes the embedded loading.gif once and then, while its DispatcherTimer runs,
 * sets Source to the next frame every 100 ms. After the last frame it wraps back to the first.
 * Start and stop only toggle the timer, so the animation resumes from the frame where it stopped.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Launcher_vellelix
{
    /// <summary>
    /// Image de chargement animée : joue les images de Images/loading.gif tant qu'elle est démarrée.
    /// </summary>
    public class GifImage : Image
    {
        private readonly GifBitmapDecoder decoder;
        private readonly DispatcherTimer timer;
        private int frame;

        public GifImage()
        {
            decoder = new GifBitmapDecoder(new Uri("pack://application:,,,/Launcher-vellelix;component/Images/loading.gif"), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            Source = decoder.Frames[0];
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // The DispatcherTimer ticks on the dispatcher of the thread that created it, so Source
            // is changed on that thread.
            timer.Tick += delegate
            {
                frame = (frame + 1) % decoder.Frames.Count;
                Source = decoder.Frames[frame];
            };
        }

        public void StartAnimation()
        {
            timer.Start();
        }

        public void StopAnimation()
        {
            timer.Stop();
        }
    }
}
