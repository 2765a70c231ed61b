/*
 * Displays video frames by giving a video service a DirectXD3DImage that is set as the Source of
 * the template's Image. The image is registered with the service on load, on template application,
 * on becoming visible and when the window leaves the minimized state. It is removed on unload, on
 * hiding, on minimizing and when the dispatcher starts shutting down. Several of these can fire in
 * a row, so the same image can be registered more than once without an intervening removal.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RalriBex.Recast.Wpf.Services;

namespace RalriBex.Recast.Wpf.Controls
{
    /// <summary>
    /// Control that shows the captured video from the camera.
    /// </summary>
    [TemplatePart(Name = ImageHostPart, Type = typeof(Image))]
    public class CameraViewer : Control
    {
        static CameraViewer()
        {
            // Makes the control look up a style keyed to its own type, whose template must provide
            // an Image named PART_ImageHost.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CameraViewer), new FrameworkPropertyMetadata(typeof(CameraViewer)));
        }

        /// <summary>
        /// Image part name.
        /// </summary>
        protected const string ImageHostPart = "PART_ImageHost";

        private Image imageHost;
        private DirectXD3DImage imageHostSource;
        private VideoService videoService;
        private Window ownerWindow;

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraViewer"/> class.
        /// </summary>
        public CameraViewer()
        {
            // The service is resolved once here, and only when the application's main window is
            // already a MainWindow; otherwise videoService stays null and every call through it is
            // skipped.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                this.videoService = mainWindow.ServiceProvider.GetRequiredService<BackgroundVideoService>();
            }

            Loaded += this.OnLoaded;
            Unloaded += this.OnUnloaded;
            IsVisibleChanged += this.OnIsVisibleChanged;
        }

        /// <summary>
        /// Stops feeding the image while the owner window is minimized and resumes it for any other
        /// window state.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.ownerWindow.WindowState != WindowState.Minimized)
            {
                this.videoService?.RegisterRenderer(this.imageHostSource);
            }
            else
            {
                this.videoService?.RemoveRenderer(this.imageHostSource);
            }
        }

        private void DispatcherShutdownStarted(object sender, EventArgs e)
        {
            this.videoService?.RemoveRenderer(this.imageHostSource);
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                this.videoService?.RegisterRenderer(this.imageHostSource);
            }
            else
            {
                this.videoService?.RemoveRenderer(this.imageHostSource);
            }
        }

        /// <summary>
        /// Undoes each subscription made in OnLoaded, so a control that is loaded again does not
        /// receive window or shutdown events twice.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (this.ownerWindow != null)
            {
                this.ownerWindow.StateChanged -= this.MainWindow_StateChanged;
            }

            Dispatcher.ShutdownStarted -= this.DispatcherShutdownStarted;

            this.videoService?.RemoveRenderer(this.imageHostSource);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Resolved at load time because GetWindow needs the control to be in a window's tree;
            // it is null when the control has no host Window.
            this.ownerWindow = Window.GetWindow(this);
            if (this.ownerWindow != null)
            {
                this.ownerWindow.StateChanged += this.MainWindow_StateChanged;
            }

            Dispatcher.ShutdownStarted += this.DispatcherShutdownStarted;

            this.videoService?.RegisterRenderer(this.imageHostSource);
        }

        /// <inheritdoc/>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each template application creates a new image, so the previous image stops rendering
            // and the previous host's source is cleared first.
            if (this.imageHost != null)
            {
                this.videoService?.RemoveRenderer(this.imageHostSource);
                this.imageHost.Source = null;
            }

            // The template must supply PART_ImageHost as an Image; otherwise the cast yields null
            // and setting Source on the next lines throws.
            this.imageHost = this.GetTemplateChild(ImageHostPart) as Image;
            this.imageHostSource = new DirectXD3DImage();
            this.imageHost.Source = this.imageHostSource;

            this.videoService?.RegisterRenderer(this.imageHostSource);
        }
    }
}
