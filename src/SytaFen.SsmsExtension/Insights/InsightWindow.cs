/*
 * Provides a base WPF window for insight screens: a header, a scope line, a tab area that
 * subclasses fill through AddTab, and a bottom bar with Close, Cancel and a status line. RunAsync
 * allows one cancellable operation at a time and links its token to a lifetime source that closing
 * the window cancels. It disables the tabs while the operation runs and reports the outcome
 * through translated status keys.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace SytaFen.SsmsExtension.Insights {
 internal class InsightWindow:Window {
  protected readonly TextBlock Status=InsightUi.Label("Ready");protected readonly TabControl Tabs=new TabControl();
  /// <summary>
  /// operation is non-null only while RunAsync runs; IsBusy and the Cancel button both read it.
  /// </summary>
  private readonly CancellationTokenSource lifetime=new CancellationTokenSource();private CancellationTokenSource? operation;private bool closed;
  internal bool IsBusy=>operation!=null;
  /// <summary>
  /// Close and Cancel are docked right before Status is added, so Status fills the rest of the bar.
  /// The bar is docked before Tabs, so the tabs fill the remaining space. On close, closed is set
  /// first so a pending RunAsync skips further UI updates.
  /// </summary>
  internal InsightWindow(string title,string context){Title="SytaFen / "+InsightUi.T(title);Width=1080;Height=760;MinWidth=700;MinHeight=460;ShowInTaskbar=false;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=SystemColors.WindowBrush;Foreground=SystemColors.WindowTextBrush;Padding=new Thickness(16);var header=new TextBlock{Text=InsightUi.T(title),FontSize=23,Foreground=System.Windows.Media.Brushes.Firebrick,Margin=new Thickness(0,0,0,5)};var scope=new TextBlock{Text=context??InsightUi.T("Offline"),TextWrapping=TextWrapping.Wrap};var shell=InsightUi.Panel(header,scope,InsightUi.Label("ReadOnly"));shell.Margin=new Thickness(16);var bottom=new DockPanel{LastChildFill=true};var close=InsightUi.Button("Close",Close);DockPanel.SetDock(close,Dock.Right);bottom.Children.Add(close);var cancel=InsightUi.Button("Cancel",delegate{operation?.Cancel();});DockPanel.SetDock(cancel,Dock.Right);bottom.Children.Add(cancel);bottom.Children.Add(Status);DockPanel.SetDock(bottom,Dock.Bottom);shell.Children.Add(bottom);shell.Children.Add(Tabs);Content=shell;PreviewKeyDown+=delegate(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Escape){e.Handled=true;Close();}};Closed+=delegate{closed=true;lifetime.Cancel();operation?.Cancel();lifetime.Dispose();};}
  protected void AddTab(string key,UIElement content){Tabs.Items.Add(new TabItem{Header=InsightUi.T(key),Content=content});}
  protected void SetStatus(string key)=>Status.Text=InsightUi.T(key);
  /// <summary>
  /// A call made while closed or busy returns at once and is dropped, not queued. The check after
  /// the action turns a cancellation that the action ignored into the Cancelled status. Other
  /// errors are logged and not rethrown, and finally always clears operation and re-enables the
  /// tabs if the window is still open.
  /// </summary>
  internal async Task RunAsync(Func<CancellationToken,Task> action){if(closed||IsBusy)return;var source=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);operation=source;Tabs.IsEnabled=false;SetStatus("Working");try{await action(source.Token);source.Token.ThrowIfCancellationRequested();}catch(OperationCanceledException){if(!closed)SetStatus("Cancelled");}catch(Exception error){ExtensionLog.Record("insight-operation",error);if(!closed)SetStatus("Failed");}finally{source.Dispose();operation=null;if(!closed)Tabs.IsEnabled=true;}}
  /// <summary>
  /// The returned task is dropped; RunAsync logs and reports its own failures.
  /// </summary>
  protected void Run(Func<CancellationToken,Task> action)=>RunAsync(action);
  /// <summary>
  /// Null or empty text is ignored; a clipboard failure is logged and shown as Failed.
  /// </summary>
  protected void Copy(string text){if(String.IsNullOrEmpty(text))return;try{Clipboard.SetText(text);SetStatus("Copied");}catch(Exception error){ExtensionLog.Record("insight-clipboard",error);SetStatus("Failed");}}
 }
}
