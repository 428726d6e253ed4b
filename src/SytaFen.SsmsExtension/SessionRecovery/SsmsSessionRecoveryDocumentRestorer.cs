/*
 * Reopens one saved editor tab on the UI thread. If the tab names an existing file, it opens that
 * file. Otherwise, or if no window frame comes back, it creates a blank SQL script through a
 * script factory found by reflection, bound to a matching active connection when one exists. The
 * document writer then applies the tab's text, with ShouldReplaceBuffer deciding whether the saved
 * content overwrites the buffer, and the buffer is handed to the restored-view registration. Apart
 * from the thread and null-tab checks, failures come back as failed results that carry a stage
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal class SsmsSessionRecoveryDocumentRestorer
    {
        /// <summary>
        /// Receives each restored buffer; the parameterless constructor supplies the default
        /// implementation and the other constructor accepts one from the caller.
        /// </summary>
        private readonly
            ISessionRecoveryRestoredViewRegistration
                restoredViewRegistration;

        internal SsmsSessionRecoveryDocumentRestorer()
            : this(new SsmsSessionRecoveryRestoredViewRegistration())
        {
        }

        internal SsmsSessionRecoveryDocumentRestorer(
            ISessionRecoveryRestoredViewRegistration restoredViewRegistration)
        {
            this.restoredViewRegistration = restoredViewRegistration ??
                                            throw new ArgumentNullException(nameof(restoredViewRegistration));
        }

        internal virtual SessionRecoveryTabRestoreResult Restore(SessionRecoveryTabState tab)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Restore));
            if (tab == null)
                throw new ArgumentNullException(nameof(tab));

            try
            {
                object textBuffer = null;
                var fileOpened = false;
                // If OpenFile returns null, control falls through to a blank script; if OpenFile
                // throws, the restore ends in the restore-tab failure below instead.
                if (ShouldOpenPhysicalFile(tab, File.Exists))
                {
                    textBuffer = OpenFile(tab.FilePath);
                    fileOpened = textBuffer != null;
                }

                var connectionRestored = false;
                // connectionRestored stays false when a file was opened, because only the
                // blank-script path binds a connection.
                if (textBuffer == null)
                    textBuffer = CreateBlankSqlDocument(
                        tab.ServerName,
                        tab.DatabaseName,
                        out connectionRestored);
                if (textBuffer == null)
                    return SessionRecoveryTabRestoreResult.Failed(
                        new SessionRecoveryFailure("editor-create", null));

                var replace = ShouldReplaceBuffer(fileOpened, tab.IsDirty);
                if (!new SsmsSessionRecoveryDocumentWriter().TryApply(textBuffer, tab, replace))
                    return SessionRecoveryTabRestoreResult.Failed(
                        new SessionRecoveryFailure("editor-write", null));

                // A registration failure is logged and counted but does not fail the restore,
                // since the text has already been written by then.
                try
                {
                    restoredViewRegistration.TryRegister(textBuffer);
                }
                catch (Exception exception)
                {
                    ExtensionLog.Record(
                        "session-recovery-view-registration",
                        exception);
                    SessionRecoveryTrace.RestoredViewRegistrationFailed();
                }

                return SessionRecoveryTabRestoreResult.Success(connectionRestored);
            }
            catch (Exception exception)
            {
                // Unwrap exposes the real exception behind the reflection calls made while
                // creating the script.
                return SessionRecoveryTabRestoreResult.Failed(
                    new SessionRecoveryFailure("restore-tab", Unwrap(exception)));
            }
        }

        /// <summary>
        /// All three conditions must hold: the file-backed flag, a non-blank path, and the supplied
        /// existence check, which Restore passes as File.Exists.
        /// </summary>
        internal static bool ShouldOpenPhysicalFile(
            SessionRecoveryTabState tab,
            Func<string, bool> fileExists)
        {
            if (tab == null)
                throw new ArgumentNullException(nameof(tab));
            if (fileExists == null)
                throw new ArgumentNullException(nameof(fileExists));
            return tab.IsFileBacked &&
                   !string.IsNullOrWhiteSpace(tab.FilePath) &&
                   fileExists(tab.FilePath);
        }

        /// <summary>
        /// Keeps the disk content only when the real file opened and the tab was clean. Opened and
        /// clean gives false, opened and dirty gives true, and a blank script always gives true
        /// because it has no content of its own.
        /// </summary>
        internal static bool ShouldReplaceBuffer(
            bool physicalFileOpened,
            bool wasDirty)
            => !physicalFileOpened || wasDirty;

        private static object OpenFile(string path)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenFile));
            // Path.GetFullPath turns the stored path into an absolute one, and Guid.Empty requests
            // the primary logical view.
            VsShellUtilities.OpenDocument(
                ServiceProvider.GlobalProvider,
                Path.GetFullPath(path),
                Guid.Empty,
                out var hierarchy,
                out _,
                out var frame);
            if (frame == null)
                return null;

            // The frame is shown before its doc data is read, and any failing HRESULT throws into
            // Restore's catch.
            ErrorHandler.ThrowOnFailure(frame.Show());
            ErrorHandler.ThrowOnFailure(frame.GetProperty(
                (int)__VSFPROPID.VSFPROPID_DocData,
                out var docData));
            return docData;
        }

        private static object CreateBlankSqlDocument(
            string serverName,
            string databaseName,
            out bool connectionRestored)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CreateBlankSqlDocument));
            connectionRestored = false;
            // Looks up the script factory by type name with throwOnError false, so a missing type
            // yields null and Restore reports editor-create.
            var serviceCacheType = Type.GetType(
                "Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache, SqlPackageBase",
                throwOnError: false);
            var scriptFactory = serviceCacheType?.GetProperty(
                    "ScriptFactory",
                    BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null);
            if (scriptFactory == null)
                return null;

            object connectionInfo = null;
            // Connection info comes from an active descriptor for the saved server and database if
            // the bridge finds one; otherwise the script is created with a null connection.
            if (SsmsConnectionContextBridge.TryGetActiveDescriptorForRecovery(
                    serverName,
                    databaseName,
                    out var descriptor))
            {
                connectionInfo = descriptor.GetType().GetProperty(
                        "UIConnectionInfo",
                        BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(descriptor);
                connectionRestored = connectionInfo != null;
            }

            var method = FindCreateNewBlankScript(
                scriptFactory.GetType(),
                connectionInfo?.GetType());
            if (method == null)
                return null;

            // FindCreateNewBlankScript returns only methods whose first parameter is an enum that
            // defines Sql, so this parse always finds the value.
            var type = method.GetParameters()[0].ParameterType;
            var sqlScriptType = Enum.Parse(type, "Sql");
            var textBuffer = method.Invoke(scriptFactory, new[]
            {
                sqlScriptType,
                connectionInfo,
                null,
            });
            // Reports a restored connection only when both the buffer and the connection info
            // exist.
            connectionRestored = textBuffer != null && connectionInfo != null;
            return textBuffer;
        }

        /// <summary>
        /// Keeps public CreateNewBlankScript overloads with three parameters: an enum defining Sql,
        /// a reference-type connection argument, and a third parameter that IDbConnection can be
        /// assigned from.
        /// </summary>
        internal static MethodInfo FindCreateNewBlankScript(
            Type factoryType,
            Type connectionInfoType)
        {
            if (factoryType == null)
                return null;
            // With no live connection, the expected type is read from the factory's declared
            // property types, so the overload choice still targets the connection info type.
            if (connectionInfoType == null)
                connectionInfoType = TryGetDeclaredConnectionInfoType(factoryType);

            var candidates = new List<MethodInfo>();
            foreach (var method in factoryType.GetMethods(
                         BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(method.Name, "CreateNewBlankScript", StringComparison.Ordinal))
                    continue;
                var parameters = method.GetParameters();
                if (parameters.Length == 3 &&
                    parameters[0].ParameterType.IsEnum &&
                    Enum.IsDefined(parameters[0].ParameterType, "Sql") &&
                    !parameters[1].ParameterType.IsValueType &&
                    typeof(IDbConnection).IsAssignableFrom(parameters[2].ParameterType))
                {
                    candidates.Add(method);
                }
            }

            // An exact type match wins; failing that, overloads whose second parameter accepts the
            // type are narrowed to the most specific one.
            if (connectionInfoType != null)
            {
                foreach (var candidate in candidates)
                {
                    if (candidate.GetParameters()[1].ParameterType == connectionInfoType)
                        return candidate;
                }

                return SelectMostSpecific(candidates.FindAll(candidate =>
                    candidate.GetParameters()[1].ParameterType.IsAssignableFrom(connectionInfoType)));
            }

            return SelectMostSpecific(candidates);
        }

        private static Type TryGetDeclaredConnectionInfoType(Type factoryType)
        {
            var activeConnectionType = factoryType.GetProperty(
                    "CurrentlyActiveWndConnectionInfo",
                    BindingFlags.Public | BindingFlags.Instance)
                ?.PropertyType;
            return activeConnectionType?.GetProperty(
                    "UIConnectionInfo",
                    BindingFlags.Public | BindingFlags.Instance)
                ?.PropertyType;
        }

        /// <summary>
        /// A candidate wins when every other candidate's second parameter type is assignable from
        /// its own; with types A and B, where B derives from A, B wins. Two winners, as with
        /// identical parameter types, return null, and so does no winner.
        /// </summary>
        private static MethodInfo SelectMostSpecific(
            IReadOnlyList<MethodInfo> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return null;
            if (candidates.Count == 1)
                return candidates[0];

            MethodInfo selected = null;
            foreach (var candidate in candidates)
            {
                var candidateType = candidate.GetParameters()[1].ParameterType;
                var isMostSpecific = true;
                foreach (var other in candidates)
                {
                    if (candidate == other)
                        continue;
                    if (!other.GetParameters()[1].ParameterType.IsAssignableFrom(candidateType))
                    {
                        isMostSpecific = false;
                        break;
                    }
                }

                if (!isMostSpecific)
                    continue;
                if (selected != null)
                    return null;
                selected = candidate;
            }

            return selected;
        }

        private static Exception Unwrap(Exception exception)
            => exception is TargetInvocationException invocation && invocation.InnerException != null
                ? invocation.InnerException
                : exception;
    }
}
