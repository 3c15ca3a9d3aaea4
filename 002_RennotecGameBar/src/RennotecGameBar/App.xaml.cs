/*
 * Sets up the app window according to how the app was started. A Game Bar widget protocol
 * activation that is a launch gets a new Frame showing VoiceOverlay, wrapped in a pinnable
 * XboxGameBarWidget. An ordinary launch shows MainPage. The widget object is kept in a field until
 * the window closes.
 */
namespace RennotecGameBar
{
    using Microsoft.Gaming.XboxGameBar;
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.Activation;
    using Windows.UI.Core;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;

    public sealed partial class App : Application
    {
        /// <summary>
        /// Set only by a widget launch activation and cleared when the window closes.
        /// </summary>
        private XboxGameBarWidget widget;

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnActivated(IActivatedEventArgs args)
        {
            XboxGameBarWidgetActivatedEventArgs widgetArgs = null;
            if (args.Kind == ActivationKind.Protocol)
            {
                if ((args as IProtocolActivatedEventArgs)?.Uri?.Scheme == "ms-gamebarwidget")
                {
                    widgetArgs = args as XboxGameBarWidgetActivatedEventArgs;
                }
            }

            // Non-widget activations and widget activations that are not launches return here and
            // leave the window untouched.
            if (widgetArgs == null || !widgetArgs.IsLaunchActivation)
            {
                return;
            }

            Frame frame = new Frame();
            Window.Current.Content = frame;
            this.widget = new XboxGameBarWidget(widgetArgs, Window.Current.CoreWindow, frame);
            this.widget.PinningSupported = true;
            // The widget is passed as the navigation parameter, so VoiceOverlay receives it.
            frame.Navigate(typeof(VoiceOverlay), this.widget);
            Window.Current.Closed += (sender, eventArgs) =>
            {
                this.widget = null;
            };
            Window.Current.Activate();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // An existing Frame is reused, and navigation happens only when it is empty, so a
            // repeated launch keeps the current page.
            var frame = Window.Current.Content as Frame ?? new Frame();
            Window.Current.Content = frame;

            if (frame.Content == null)
            {
                frame.Navigate(typeof(MainPage));
            }
            Window.Current.Activate();
        }
    }
}
