// Replacement for MaterialDesignThemes.Wpf, which no registry here serves: a message queue and the
// Snackbar that shows its messages in turn at the bottom of its area.
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        void Enqueue(object content);

        void Enqueue(object content, object actionContent, Action actionHandler);
    }

    /// <summary>
    /// Messages may be queued from any thread.
    /// </summary>
    public class SnackbarMessageQueue : ISnackbarMessageQueue
    {
        readonly ConcurrentQueue<Tuple<object, object, Action>> messages = new ConcurrentQueue<Tuple<object, object, Action>>();

        internal event EventHandler Queued;

        public void Enqueue(object content) => Enqueue(content, null, null);

        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            messages.Enqueue(Tuple.Create(content, actionContent, actionHandler));
            Queued?.Invoke(this, EventArgs.Empty);
        }

        internal bool TryDequeue(out Tuple<object, object, Action> message) => messages.TryDequeue(out message);
    }

    /// <summary>
    /// {MessageQueue} in XAML: a new queue for the Snackbar it is set on.
    /// </summary>
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => new SnackbarMessageQueue();
    }

    /// <summary>
    /// Shows each message of its queue for a while, with a button for the message's action, and
    /// hides itself when the queue is empty.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnMessageQueueChanged(e)));

        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        public Snackbar()
        {
            VerticalAlignment = VerticalAlignment.Bottom;
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
            Foreground = Brushes.White;
            timer.Tick += (s, e) => ShowNext();
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        void OnMessageQueueChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SnackbarMessageQueue old)
                old.Queued -= OnQueued;
            if (e.NewValue is SnackbarMessageQueue queue)
                queue.Queued += OnQueued;
        }

        void OnQueued(object sender, EventArgs e)
        {
            // A message that is showing keeps its time; the next one follows it.
            Dispatcher.BeginInvoke(new Action(() => { if (!timer.IsEnabled) ShowNext(); }));
        }

        void ShowNext()
        {
            timer.Stop();
            if (MessageQueue == null || !MessageQueue.TryDequeue(out var message))
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            var panel = new DockPanel();
            if (message.Item3 != null)
            {
                var action = new Button { Content = message.Item2, Style = TryFindResource("MaterialDesignFlatButton") as Style };
                action.Click += (s, e) =>
                {
                    message.Item3();
                    ShowNext();
                };
                DockPanel.SetDock(action, Dock.Right);
                panel.Children.Add(action);
            }
            panel.Children.Add(new TextBlock { Text = message.Item1?.ToString(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Content = new Border { Background = Background, Padding = new Thickness(16, 8, 8, 8), Child = panel };
            Visibility = Visibility.Visible;
            timer.Start();
        }
    }
}
