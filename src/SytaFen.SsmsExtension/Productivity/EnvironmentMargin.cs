/*
 * Shows a colored banner above SQL editor views that names the environment mapped to the active
 * connection's server and database. The banner is hidden when no environment is mapped or when the
 * view loses focus. The provider creates a margin only for buffers that the SQL editor detector
 * recognizes. Each margin refreshes once the runtime settings finish loading, on every focus gain,
 * and every two seconds from a timer on the view's dispatcher. Closing the view disposes the
 * margin, which stops the timer and detaches every handler it attached.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.Productivity;

/// <summary>
/// Exported through MEF so the editor requests this margin for the top container of document views
/// with text content; the Name value matches the string GetTextViewMargin answers to.
/// </summary>
[Export(typeof(IWpfTextViewMarginProvider))]
[Name("SytaFen Environment")]
[MarginContainer(PredefinedMarginNames.Top)]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
internal sealed class EnvironmentMarginProvider : IWpfTextViewMarginProvider
{
    [Import]
    internal IVsEditorAdaptersFactoryService Adapters { get; set; }

    public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin container)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(CreateMargin));
        // The detector is given the adapters on every margin creation, just before IsSqlBuffer is
        // asked about this buffer; returning null means the editor adds no margin to a non-SQL
        // view.
        SqlEditorDetector.Initialize(Adapters);
        return SqlEditorDetector.IsSqlBuffer(host.TextView.TextBuffer) ? new EnvironmentMargin(host.TextView) : null;
    }
}

internal sealed class EnvironmentMargin : IWpfTextViewMargin
{
    private readonly IWpfTextView view;
    /// <summary>
    /// Polling lets the banner follow connection changes that none of the view events subscribed
    /// here would report.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private bool disposed;
    private readonly TextBlock text = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 3, 10, 3) };
    /// <summary>
    /// Starts collapsed, so nothing is shown until Refresh finds a mapped environment.
    /// </summary>
    private readonly Border border = new Border { Visibility = Visibility.Collapsed };

    internal EnvironmentMargin(IWpfTextView view)
    {
        this.view = view;
        border.Child = text;
        border.ToolTip = UiText.Get("Workspace.EnvironmentTip");
        // The timer is bound to the view's own dispatcher at Background priority, so Tick runs on
        // that UI thread behind higher-priority work.
        timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, view.VisualElement.Dispatcher)
        { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += Tick;
        timer.Start();
        view.Closed += Closed;
        view.GotAggregateFocus += Focused;
        view.LostAggregateFocus += Unfocused;
        // Settings load asynchronously, and the first Refresh runs only after loading has finished
        // and control is back on the main thread; a failure is logged rather than rethrown, and
        // the timer keeps refreshing regardless.
        ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            try
            {
                await ProductivityRuntime.LoadAsync();
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                Refresh();
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("environment-settings", exception);
            }
        });
    }

    private void Tick(object sender, EventArgs args) { ThreadHelper.ThrowIfNotOnUIThread("Tick"); Refresh(); }
    private void Focused(object sender, EventArgs args) { ThreadHelper.ThrowIfNotOnUIThread("Focused"); Refresh(); }
    /// <summary>
    /// Hiding on focus loss keeps the banner on the focused editor only; because Refresh returns
    /// early without focus, the timer cannot show it again until focus returns.
    /// </summary>
    private void Unfocused(object sender, EventArgs args) { border.Visibility = Visibility.Collapsed; }

    private void Refresh()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(Refresh));
        // Guards against timer ticks or the settings load completing after the view has closed or
        // the margin has been disposed.
        if (disposed || view.IsClosed || !view.HasAggregateFocus) return;
        border.ToolTip = UiText.Get("Workspace.EnvironmentTip");
        var context = SsmsConnectionContextBridge.TryCaptureActiveContext();
        // Both arguments become null when no active context is captured; a null environment
        // collapses the banner and stops the refresh here.
        string environment = ProductivityRuntime.EnvironmentFor(context?.Server, context?.DatabaseName);
        border.Visibility = environment == null ? Visibility.Collapsed : Visibility.Visible;
        if (environment == null) return;
        text.Text = environment + "   ·   " + context.Server + " / " + context.DatabaseName;
        // "PROD" gets dark red, "TEST" gets amber-brown, and any other environment name gets
        // green; a new brush is created on each refresh.
        border.Background = environment == "PROD" ? new SolidColorBrush(Color.FromRgb(150, 30, 42))
            : environment == "TEST" ? new SolidColorBrush(Color.FromRgb(115, 76, 0))
            : new SolidColorBrush(Color.FromRgb(20, 100, 72));
    }

    public FrameworkElement VisualElement => border;
    /// <summary>
    /// Reports the rendered height, which is 0 while the border is collapsed.
    /// </summary>
    public double MarginSize => border.ActualHeight;
    public bool Enabled => !disposed;
    public ITextViewMargin GetTextViewMargin(string name) => name == "SytaFen Environment" ? this : null;
    private void Closed(object sender, EventArgs args) => Dispose();

    /// <summary>
    /// Repeated calls do nothing; once the disposed flag is set, Enabled reports false and Refresh
    /// returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        timer.Tick -= Tick;
        view.Closed -= Closed;
        view.GotAggregateFocus -= Focused;
        view.LostAggregateFocus -= Unfocused;
    }
}
