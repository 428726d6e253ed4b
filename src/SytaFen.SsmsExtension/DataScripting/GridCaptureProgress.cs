/*
 * Shows a fixed-size progress window with an indeterminate bar and a Cancel button, and exposes a
 * cancellation token for a grid capture. The token is cancelled by the button, by Esc through the
 * button's IsCancel, or by the window closing in any way. Dispose closes the window if it is still
 * open, then disposes the source.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>
    /// UI-thread wait with an explicit cancel button.
    /// </summary>
    internal sealed class GridCaptureProgress : Window, IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool closed;

        internal GridCaptureProgress()
        {
            Title = UiText.Get("Grid.CaptureTitle"); Width = 430; Height = 170;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = UiText.Get("Grid.CaptureProgress"), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 12, 0, 12) });
            Button cancel = new Button { Content = UiText.Get("Common.Cancel"), IsCancel = true, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
            cancel.Click += delegate { cancellation.Cancel(); };
            panel.Children.Add(cancel); Content = panel;
            // The flag lets Dispose skip Close on a window that is already closed.
            Closed += delegate { closed = true; cancellation.Cancel(); };
        }
        internal CancellationToken Token { get { return cancellation.Token; } }
        public void Dispose()
        {
            if (!closed) Close();
            // Called after Close, so the Closed handler's Cancel runs while the source is still
            // live.
            cancellation.Dispose();
        }
    }
}
