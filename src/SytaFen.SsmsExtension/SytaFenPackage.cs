/*
 * Defines the background-loaded package entry point for the extension, plus a static bridge that
 * reads the active query window's connection through reflection. InitializeAsync moves to the main
 * thread, applies the options page to the settings stores, registers the command groups through
 * PackageInitializationCoordinator and several separately guarded calls, and then binds localized
 * menus. Dispose shuts the session-recovery and metadata runtimes down synchronously. The bridge
 * finds host types and properties by name, so each lookup answers a missing member with null,
 * false or an unavailable context and logs exceptions instead of throwing.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.SsmsExtension.Metadata;
using SytaFen.SsmsExtension.Navigation;
using SytaFen.SsmsExtension.Refactoring;
using SytaFen.SsmsExtension.Settings;
using SytaFen.SsmsExtension.Formatting;
using SytaFen.SsmsExtension.Productivity;
using SytaFen.SsmsExtension.DataScripting;
using SytaFen.SsmsExtension.Insights;
using SytaFen.SsmsExtension.Localization;
using SytaFen.SsmsExtension.Reliability;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Background loading is allowed and auto-load is requested in background mode, so
    /// InitializeAsync may begin off the main thread.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad("{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad)]
    [InstalledProductRegistration("SytaFen", "Local SQL completion, formatting, refactoring, object navigation, and encrypted session recovery for SSMS 22", "1.0.94")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideOptionPage(typeof(SytaFenCompletionOptionsPage), "SytaFen", "Completion", 0, 0, true)]
    [Guid(PackageIds.PackageGuidString)]
    public sealed class SytaFenPackage : AsyncPackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // If switching fails, for example on cancellation, the exception goes to
            // ContainPackageFailure with the log as its sink, and initialization stops before
            // anything is registered.
            try { await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken); }
            catch (Exception exception)
            {
                PackageInitializationCoordinator.ContainPackageFailure(
                    exception,
                    ExtensionLog.Record);
                return;
            }
            try { await ResultsCommandRouteProbe.InitializeAsync(this); }
            catch (Exception exception) { ExtensionLog.Record("results-command-probe-initialize", exception); }
            // The settings step comes first in the list, so the stores hold the options-page
            // values ahead of the command registrations that follow it.
            var coordinator = new PackageInitializationCoordinator(ExtensionLog.Record);
            await coordinator.InitializeAsync(
                () =>
                {
                    // The options page supplies the completion, session-recovery and language
                    // settings through the applicator, and it updates the formatting and
                    // Ctrl+Click navigation stores directly.
                    var optionsPage = (SytaFenCompletionOptionsPage)GetDialogPage(
                        typeof(SytaFenCompletionOptionsPage));
                    var settings = optionsPage.CreateSettings();
                    SytaFenSettingsApplicator.Default.Apply(settings);
                    SqlFormattingOptionsStore.Update(optionsPage.CreateFormattingOptions());
                    ObjectNavigationOptionsStore.Update(optionsPage.EnableCtrlClickObjectDefinition);
                    return Task.CompletedTask;
                },
                () => DiagnosticsCommand.InitializeAsync(this),
                () => MetadataRefreshCommand.InitializeAsync(this),
                () => FormatSqlCommand.InitializeAsync(this),
                () => ExpandWildcardsCommand.InitializeAsync(this),
                () => GoToObjectCommand.InitializeAsync(this),
                () => FindReferencesCommand.InitializeAsync(this),
                async () =>
                {
                    // The runtime is initialized before the commands because the command
                    // constructor reads SessionRecoveryRuntime.CommandRuntime.
                    await SessionRecovery.SessionRecoveryRuntime.InitializeAsync().ConfigureAwait(false);
                    await SessionRecovery.SessionRecoveryCommands.InitializeAsync(this).ConfigureAwait(false);
                }).ConfigureAwait(false);
            // After ConfigureAwait(false) these calls may start off the main thread. Each one is
            // caught and logged under its own tag, so one failure does not stop the next.
            try { await ProductivityCommand.InitializeAsync(this).ConfigureAwait(false); }
            catch (Exception exception) { ExtensionLog.Record("productivity-initialize", exception); }
            try { await DataScriptCommands.InitializeAsync(this).ConfigureAwait(false); }
            catch (Exception exception) { ExtensionLog.Record("data-script-initialize", exception); }
            try { await InsightCommands.InitializeAsync(this).ConfigureAwait(false); }
            catch (Exception exception) { ExtensionLog.Record("insight-initialize", exception); }
            try
            {
                // Switches back to the main thread because the earlier awaits may have resumed
                // elsewhere; if the service is not an OleMenuCommandService, the as-cast passes
                // null to Bind.
                await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                LocalizedMenus.Bind(await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService);
            }
            catch (Exception exception) { ExtensionLog.Record("localization-menus", exception); }
        }

        /// <summary>
        /// On disposal, each runtime's async shutdown is blocked on with JoinableTaskFactory.Run.
        /// The two shutdowns sit in separate try blocks, so a failing session-recovery shutdown
        /// still lets the metadata shutdown run, and base.Dispose is always called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    JoinableTaskFactory.Run(SessionRecovery.SessionRecoveryRuntime.ShutdownAsync);
                }
                catch (Exception exception) { ExtensionLog.Record("SA-RLY-EDT-001", exception); }

                try
                {
                    JoinableTaskFactory.Run(SsmsMetadataRuntime.ShutdownAsync);
                }
                catch (Exception exception) { ExtensionLog.Record("SA-RLY-PKG-001", exception); }
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reads editor and connection state through type and property names resolved by reflection,
    /// without referencing the host's editor assemblies at compile time.
    /// </summary>
    internal static class SsmsConnectionContextBridge
    {
        /// <summary>
        /// Follows the selection monitor to the current document frame and its document view. A
        /// missing service, a non-OK result, a non-frame value or any exception gives false.
        /// </summary>
        internal static bool IsActiveSqlDocumentConnected()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsActiveSqlDocumentConnected));
            try
            {
                var monitor = Package.GetGlobalService(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                object rawFrame;
                if (monitor == null || monitor.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out rawFrame) != VSConstants.S_OK ||
                    !(rawFrame is IVsWindowFrame frame) || frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var document) != VSConstants.S_OK)
                    return false;
                return IsConnectedSqlDocument(document);
            }
            catch (Exception exception) { ExtensionLog.Record("command-document-connection", exception); return false; }
        }

        /// <summary>
        /// A document counts as connected only when its own type or a base type has the SQL script
        /// editor control's full name, and it also implements the connection-state interface with a
        /// bool IsConnected that is true; every other case gives false.
        /// </summary>
        internal static bool IsConnectedSqlDocument(object document)
        {
            if (document == null) return false;
            try
            {
                var type = document.GetType();
                var hasSqlEditor = false;
                for (var current = type; current != null; current = current.BaseType)
                {
                    if (current.FullName == "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.SqlScriptEditorControl")
                    { hasSqlEditor = true; break; }
                }
                if (!hasSqlEditor) return false;
                var stateInterface = type.GetInterface("Microsoft.SqlServer.Management.UI.VSIntegration.ISqlToolsWindowWithConnectionState");
                var property = stateInterface?.GetProperty("IsConnected");
                return property?.PropertyType == typeof(bool) && (bool)property.GetValue(document);
            }
            catch (Exception exception) { ExtensionLog.Record("command-document-state", exception); return false; }
        }

        /// <summary>
        /// Unlike TryCaptureActiveContext, this makes no UI-thread assertion and records no
        /// descriptor candidate.
        /// </summary>
        internal static ConnectionContextInfo TryGetActiveContext()
        {
            return TryGetActiveContext(ResolveActiveConnection);
        }
        /// <summary>
        /// Must run on the UI thread. When metadata is available, the raw active connection object
        /// is also passed with its context to SsmsActiveConnectionDescriptorStore as a candidate.
        /// </summary>
        internal static ConnectionContextInfo TryCaptureActiveContext()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryCaptureActiveContext));
            try
            {
                var active = ResolveActiveConnection();
                var context = ReadActiveConnection(active);
                if (context.IsMetadataAvailable)
                    SsmsActiveConnectionDescriptorStore.CaptureCandidate(active, context);
                return context;
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("connection-context", exception);
                return ConnectionContextInfo.Unavailable();
            }
        }
        /// <summary>
        /// A null provider, or any exception from the provider or from reading the connection,
        /// gives an unavailable context.
        /// </summary>
        internal static ConnectionContextInfo TryGetActiveContext(
            Func<object> activeConnectionProvider)
        {
            try
            {
                if (activeConnectionProvider == null) return ConnectionContextInfo.Unavailable();
                return ReadActiveConnection(activeConnectionProvider());
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("connection-context", exception);
                return ConnectionContextInfo.Unavailable();
            }
        }

        /// <summary>
        /// Hands back the active connection object only when its live context matches the requested
        /// server and database, ignoring case. Blank inputs return false before any reflection, and
        /// descriptor stays null on every false path.
        /// </summary>
        internal static bool TryGetActiveDescriptorForRecovery(
            string serverName, string databaseName, out object descriptor)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGetActiveDescriptorForRecovery));
            descriptor = null;
            if (string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(databaseName))
                return false;
            try
            {
                var active = ResolveActiveConnection();
                var context = ReadActiveConnection(active);
                if (!context.IsMetadataAvailable ||
                    !string.Equals(context.Server, serverName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(context.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                descriptor = active;
                return descriptor != null;
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("session-recovery-connection", exception);
                return false;
            }
        }
        /// <summary>
        /// Walks from the static ScriptFactory on ServiceCache to the active window's connection
        /// info. Because Type.GetType is told not to throw, a missing assembly, type or property,
        /// or a null value at any step, returns null.
        /// </summary>
        private static object ResolveActiveConnection()
        {
            var serviceCacheType = Type.GetType(
                "Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache, SqlPackageBase",
                throwOnError: false);
            var scriptFactory = serviceCacheType?.GetProperty(
                "ScriptFactory",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.GetValue(null);
            return scriptFactory?.GetType()
                .GetProperty(
                    "CurrentlyActiveWndConnectionInfo",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(scriptFactory);
        }

        /// <summary>
        /// Tries several property names on the connection and its UIConnectionInfo and uses fixed
        /// fallbacks. The database identifier comes from the connection, then UIConnectionInfo,
        /// then the database name. The login comes from either object, then the effective user,
        /// then a name built from the connection Id. The effective user comes from either object,
        /// then the login.
        /// </summary>
        private static ConnectionContextInfo ReadActiveConnection(object activeConnection)
        {
            // A null connection, or one whose Live is false, gives an unavailable context before
            // any other property is read.
            if (!IsLive(activeConnection)) return ConnectionContextInfo.Unavailable();
            var activeType = activeConnection?.GetType();
            var uiConnection = activeType?.GetProperty(
                    "UIConnectionInfo",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(activeConnection);
            if (uiConnection == null) return ConnectionContextInfo.Unavailable();

            var server = ReadFirstStringProperty(uiConnection, "ServerName");
            var database = ReadDatabaseName(activeConnection, uiConnection);
            var databaseIdentifier = ReadFirstScalarProperty(
                activeConnection,
                "DatabaseIdentifier", "DatabaseId", "DatabaseID");
            if (string.IsNullOrWhiteSpace(databaseIdentifier))
                databaseIdentifier = ReadFirstScalarProperty(
                    uiConnection,
                    "DatabaseIdentifier", "DatabaseId", "DatabaseID");
            if (string.IsNullOrWhiteSpace(databaseIdentifier))
                databaseIdentifier = database;

            var login = ReadFirstStringProperty(activeConnection, "LoginName", "Login");
            if (string.IsNullOrWhiteSpace(login))
                login = ReadFirstStringProperty(uiConnection, "LoginName", "Login", "UserName");
            var effectiveUser = ReadFirstStringProperty(
                activeConnection,
                "EffectiveUserName", "EffectiveUser", "DatabaseUserName", "DatabaseUser");
            if (string.IsNullOrWhiteSpace(effectiveUser))
                effectiveUser = ReadFirstStringProperty(
                    uiConnection,
                    "EffectiveUserName", "EffectiveUser", "DatabaseUserName", "DatabaseUser");

            if (string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(effectiveUser))
                login = effectiveUser;
            // Example: with no login or effective user anywhere and an Id of 7, login becomes
            // ssms-connection-7, and through the next line effectiveUser does too; with no usable
            // Id both stay null.
            if (string.IsNullOrWhiteSpace(login))
            {
                var connectionId = ReadFirstScalarProperty(uiConnection, "Id");
                if (!string.IsNullOrWhiteSpace(connectionId))
                    login = "ssms-connection-" + connectionId;
            }
            if (string.IsNullOrWhiteSpace(effectiveUser)) effectiveUser = login;

            return ConnectionContextInfo.FromHostValues(
                server,
                databaseIdentifier,
                database,
                login,
                effectiveUser);
        }

        /// <summary>
        /// Only an explicit Live value of false counts as not live; a missing property or a
        /// non-bool value is treated as live.
        /// </summary>
        private static bool IsLive(object activeConnection)
        {
            if (activeConnection == null) return false;
            var value = activeConnection.GetType().GetProperty(
                    "Live",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(activeConnection);
            return !(value is bool) || (bool)value;
        }
        /// <summary>
        /// The AdvancedOptions keys are tried first in the listed order, then the name properties
        /// on the connection, then those on UIConnectionInfo. The first non-blank value wins, and
        /// an empty string rather than null means nothing was found.
        /// </summary>
        private static string ReadDatabaseName(object activeConnection, object uiConnectionInfo)
        {
            var advanced = uiConnectionInfo.GetType().GetProperty(
                    "AdvancedOptions",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(uiConnectionInfo)
                as System.Collections.Specialized.NameValueCollection;
            if (advanced != null)
            {
                foreach (var key in new[] { "DATABASE", "Database", "Initial Catalog", "InitialCatalog" })
                {
                    var value = advanced[key];
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }

            var databaseName = ReadFirstStringProperty(
                activeConnection, "DatabaseName", "CurrentDatabaseName", "CurrentDatabase");
            if (!string.IsNullOrWhiteSpace(databaseName)) return databaseName;
            databaseName = ReadFirstStringProperty(
                uiConnectionInfo, "DatabaseName", "CurrentDatabaseName", "CurrentDatabase");
            if (!string.IsNullOrWhiteSpace(databaseName)) return databaseName;
            return string.Empty;
        }

        /// <summary>
        /// Returns the first listed property whose value is a non-blank string. Missing properties
        /// and non-string values are skipped, and null means none matched.
        /// </summary>
        private static string ReadFirstStringProperty(object target, params string[] propertyNames)
        {
            if (target == null) return null;
            foreach (var propertyName in propertyNames)
            {
                var property = target.GetType().GetProperty(
                    propertyName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var value = property?.GetValue(target) as string;
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// Also accepts integer types and Guid, formatted with the invariant culture, so a
        /// DatabaseId of 5 gives "5". Other value types such as bool are skipped, and a blank
        /// string moves on to the next name.
        /// </summary>
        private static string ReadFirstScalarProperty(object target, params string[] propertyNames)
        {
            if (target == null) return null;
            foreach (var propertyName in propertyNames)
            {
                var property = target.GetType().GetProperty(
                    propertyName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var value = property?.GetValue(target);
                if (value is string text && !string.IsNullOrWhiteSpace(text)) return text;
                if (value is byte || value is short || value is ushort || value is int ||
                    value is uint || value is long || value is ulong || value is Guid)
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}
