// Stand-in for the MaterialDesignThemes.Wpf library, which the package registry here does not
// serve: only what BriroFen's XAML and code use, under the library's XAML namespace. PackIcon is
// a blank placeholder of icon size that still takes the mouse; Snackbar shows each message queued
// on its SnackbarMessageQueue for the message's time, one after another.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind { AllInclusive, Filter, MagnifyMinus, MagnifyPlus, Paw }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public PackIcon()
        {
            Width = 16;
            Height = 16;
        }

        /// <summary>
        /// Draws only a transparent rectangle, so no glyph for Kind ever appears, unlike the
        /// library's PackIcon, which draws the icon's shape.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }
    }

    public class SnackbarMessageQueue
    {
        private readonly Queue<KeyValuePair<object, TimeSpan>> qMessages = new Queue<KeyValuePair<object, TimeSpan>>();

        internal event EventHandler MessageEnqueued;

        /// <summary>
        /// Queues content to be shown for durationOverride, or three seconds.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action<object> actionHandler, object actionArgument,
            bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
        {
            // actionContent, actionHandler, actionArgument, promote and neverConsiderToBeDuplicate
            // are ignored in this stub, so no action button is shown and no message is moved ahead
            // or dropped as a duplicate, unlike the library.
            lock (qMessages)
                qMessages.Enqueue(new KeyValuePair<object, TimeSpan>(content, durationOverride ?? TimeSpan.FromSeconds(3)));
            MessageEnqueued?.Invoke(this, EventArgs.Empty);
        }

        internal bool TryDequeue(out KeyValuePair<object, TimeSpan> kvMessage)
        {
            lock (qMessages)
            {
                kvMessage = qMessages.Count > 0 ? qMessages.Dequeue() : default(KeyValuePair<object, TimeSpan>);
                return kvMessage.Key != null;
            }
        }
    }

    /// <summary>
    /// {materialDesign:MessageQueue} in XAML: a new queue.
    /// </summary>
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new SnackbarMessageQueue();
        }
    }

    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
                new PropertyMetadata(null, MessageQueueChanged));

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        private readonly DispatcherTimer dtShown = new DispatcherTimer();

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Bottom;
            dtShown.Tick += (s, e) => ShowNext();
        }

        private static void MessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Snackbar sb = (Snackbar)d;
            if (e.OldValue is SnackbarMessageQueue smqOld)
                smqOld.MessageEnqueued -= sb.MessageEnqueued;
            if (e.NewValue is SnackbarMessageQueue smqNew)
                smqNew.MessageEnqueued += sb.MessageEnqueued;
        }

        private void MessageEnqueued(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!dtShown.IsEnabled)
                    ShowNext();
            }));
        }

        private void ShowNext()
        {
            dtShown.Stop();
            if (MessageQueue == null || !MessageQueue.TryDequeue(out KeyValuePair<object, TimeSpan> kvMessage))
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(16, 12, 16, 12),
                Child = new TextBlock { Text = kvMessage.Key.ToString(), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
            };
            Visibility = Visibility.Visible;
            dtShown.Interval = kvMessage.Value;
            dtShown.Start();
        }
    }
}
