/*
 * Registers a view that session recovery has just reopened, so it is tracked like views the editor
 * creates on its own. TryRegister first tries to register the view at once. If that fails, it
 * schedules one more attempt to run later on the main thread. Delegates supply view resolution,
 * the document factory, the deferral and the thread check. The default constructor binds these
 * delegates to shell services, and the other constructor accepts substitutes.
 */
using System;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryRestoredViewRegistration : ISessionRecoveryRestoredViewRegistration
    {
        private readonly SsmsSessionRecoveryViewRegistration registration;
        private readonly Func<object, IWpfTextView> textViewResolver;
        private readonly Func<ITextDocumentFactoryService> documentFactoryProvider;
        /// <summary>
        /// Schedules a callback to run later; TryRegister uses it for its single retry.
        /// </summary>
        private readonly Action<Action> defer;
        private readonly Action assertUiThread;

        /// <summary>
        /// The default deferral starts a joinable task, yields, and switches to the main thread
        /// before running the action. The task is fire-and-forget, and its faults are reported
        /// under the given name.
        /// </summary>
        internal SsmsSessionRecoveryRestoredViewRegistration()
            : this(
                SsmsSessionRecoveryViewRegistration.Shared,
                ResolveTextView,
                () => GetComponentService<ITextDocumentFactoryService>(),
                action => Microsoft.VisualStudio.Shell.VsTaskLibraryHelper.FileAndForget(
                    ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        // Yielding keeps the action from running inside the current call, so the
                        // retry comes after the current UI work.
                        await System.Threading.Tasks.Task.Yield();
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        action();
                    }),
                    "SytaFen/SessionRecoveryViewRegistration"),
                () => ThreadHelper.ThrowIfNotOnUIThread(".ctor"))
        {
        }

        internal SsmsSessionRecoveryRestoredViewRegistration(
            SsmsSessionRecoveryViewRegistration registration,
            Func<object, IWpfTextView> textViewResolver,
            Func<ITextDocumentFactoryService> documentFactoryProvider,
            Action<Action> defer,
            Action assertUiThread)
        {
            this.registration = registration ?? throw new ArgumentNullException(nameof(registration));
            this.textViewResolver = textViewResolver ?? throw new ArgumentNullException(nameof(textViewResolver));
            this.documentFactoryProvider = documentFactoryProvider ?? throw new ArgumentNullException(nameof(documentFactoryProvider));
            this.defer = defer ?? throw new ArgumentNullException(nameof(defer));
            this.assertUiThread = assertUiThread ?? throw new ArgumentNullException(nameof(assertUiThread));
        }

        /// <summary>
        /// Returns true only if the immediate attempt succeeds. A later deferred success still
        /// leaves the caller with false. There is one retry, and its failure is traced rather than
        /// thrown.
        /// </summary>
        public bool TryRegister(object documentView)
        {
            assertUiThread();
            if (TryRegisterOnce(documentView))
            {
                return true;
            }

            // If scheduling the retry throws, the error is logged and traced and the method still
            // returns false.
            try
            {
                defer(() =>
                {
                    assertUiThread();
                    if (!TryRegisterOnce(documentView))
                    {
                        SessionRecoveryTrace.RestoredViewRegistrationFailed();
                    }
                });
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("session-recovery-view-registration", ex);
                SessionRecoveryTrace.RestoredViewRegistrationFailed();
            }
            return false;
        }

        /// <summary>
        /// Any exception from view resolution or registration is logged and turned into false. A
        /// null view returns false without reaching the registration.
        /// </summary>
        private bool TryRegisterOnce(object documentView)
        {
            assertUiThread();
            try
            {
                var textView = textViewResolver(documentView);
                return textView != null &&
                    registration.RegisterRestored(textView, documentFactoryProvider());
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("session-recovery-view-registration", ex);
                return false;
            }
        }

        /// <summary>
        /// Yields null unless the document resolves to a legacy text view, so a bare buffer
        /// provider gives no view. It then converts that view through the editor adapters service.
        /// </summary>
        private static IWpfTextView ResolveTextView(object documentView)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResolveTextView));
            if (!SsmsSessionRecoveryDocumentWriter.TryResolve(documentView, out _, out var textView) || textView == null)
            {
                return null;
            }

            var adapters = GetComponentService<IVsEditorAdaptersFactoryService>();
            if (adapters == null)
            {
                return null;
            }
            // Initializes the detector with the adapters service before the view is checked, in
            // the same way as the view-creation listener.
            SqlEditorDetector.Initialize(adapters);
            return adapters.GetWpfTextView(textView);
        }

        /// <summary>
        /// Returns null when the global provider has no component model.
        /// </summary>
        private static T GetComponentService<T>() where T : class
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetComponentService));
            return Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(
                typeof(SComponentModel)) is IComponentModel model
                ? model.GetService<T>()
                : null;
        }
    }
}
