/*
 * Opens a metadata session on the host's own connection through reflection. The caller's thread
 * looks up the object bound for the request. A background task then resolves two host types by
 * name and checks that the object still reports the requested connection. It reads the object's
 * UIConnectionInfo, converts that with a static GetCoreConnectionInfo method, and builds a server
 * connection from the result. The server connection's SqlConnectionObject and the server
 * connection are wrapped in a ReflectionMetadataQuerySession. Reflection wrappers are stripped
 * from failures, and objects created before a failure are disposed.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class SsmsHostManagedMetadataSessionSource : ISsmsHostManagedSessionSource
    {
        /// <summary>
        /// Assembly-qualified names let Type.GetType load the types from host assemblies without a
        /// compile-time reference. If an assembly cannot be found, null is returned, and a
        /// TypeLoadException follows below.
        /// </summary>
        private const string ConnectionInfoConverterTypeName =
            "Microsoft.SqlServer.Management.UI.ConnectionDlg.UIConnectionInfoUtil, ConnectionDlg";
        private const string ServerConnectionTypeName =
            "Microsoft.SqlServer.Management.Common.ServerConnection, Microsoft.SqlServer.ConnectionInfo";

        public Task<ISsmsMetadataSession> OpenHostManagedSessionAsync(
            MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            // These checks run before Task.Run. A cancelled token or a missing binding therefore
            // throws straight to the caller instead of producing a faulted task.
            cancellationToken.ThrowIfCancellationRequested();
            object activeConnection;
            if (!SsmsActiveConnectionDescriptorStore.TryGet(request, out activeConnection))
            {
                throw new InvalidOperationException("The captured SSMS connection is unavailable.");
            }

            // Passing the token to Task.Run cancels the task without running the work if
            // cancellation comes before it starts.
            return Task.Run(
                () =>
                {
                    try
                    {
                        return OpenCapturedConnectionOnBackgroundThread(
                            request, activeConnection, cancellationToken);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        // Rethrows the inner exception with its original stack trace, so callers
                        // see the host's error rather than the reflection wrapper.
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        throw;
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Resolves the host types and passes them on, so the two Open methods below receive types
        /// as parameters instead of loading them.
        /// </summary>
        private static ISsmsMetadataSession OpenCapturedConnectionOnBackgroundThread(
            MetadataConnectionRequest request,
            object activeConnection,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Type connectionInfoConverterType = Type.GetType(
                ConnectionInfoConverterTypeName, throwOnError: false);
            if (connectionInfoConverterType == null)
            {
                throw new TypeLoadException(
                    "The SSMS connection-info converter type is unavailable.");
            }

            Type serverConnectionType = Type.GetType(
                ServerConnectionTypeName, throwOnError: false);
            if (serverConnectionType == null)
            {
                throw new TypeLoadException("The SSMS server-connection type is unavailable.");
            }

            return OpenFromActiveConnection(
                request,
                activeConnection,
                connectionInfoConverterType,
                serverConnectionType,
                cancellationToken);
        }

        internal static ISsmsMetadataSession OpenFromActiveConnection(
            MetadataConnectionRequest request,
            object activeConnection,
            Type connectionInfoConverterType,
            Type serverConnectionType,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (activeConnection == null) throw new ArgumentNullException("activeConnection");
            if (connectionInfoConverterType == null) throw new ArgumentNullException("connectionInfoConverterType");
            if (serverConnectionType == null) throw new ArgumentNullException("serverConnectionType");
            cancellationToken.ThrowIfCancellationRequested();
            // The context is rebuilt from the live object and compared with the one the request
            // was made for. A mismatch stops acquisition before any connection is built.
            if (!SsmsConnectionContextBridge.TryGetActiveContext(() => activeConnection).Equals(request.Connection))
            {
                throw new InvalidOperationException(
                    "The active SSMS connection changed before metadata acquisition started.");
            }

            return OpenFromCapturedConnection(
                request, activeConnection, connectionInfoConverterType, serverConnectionType, cancellationToken);
        }

        /// <summary>
        /// Performs the reflection steps without the context comparison above.
        /// </summary>
        internal static ISsmsMetadataSession OpenFromCapturedConnection(
            MetadataConnectionRequest request,
            object activeConnection,
            Type connectionInfoConverterType,
            Type serverConnectionType,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (activeConnection == null) throw new ArgumentNullException("activeConnection");
            if (connectionInfoConverterType == null) throw new ArgumentNullException("connectionInfoConverterType");
            if (serverConnectionType == null) throw new ArgumentNullException("serverConnectionType");
            cancellationToken.ThrowIfCancellationRequested();
            // The property is found by name at run time. A missing property and a null value both
            // end in the same MissingMemberException.
            object uiConnectionInfo = activeConnection.GetType()
                .GetProperty("UIConnectionInfo", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(activeConnection);
            if (uiConnectionInfo == null)
            {
                throw new MissingMemberException(
                    activeConnection.GetType().FullName, "UIConnectionInfo");
            }

            // The converter is matched by parameter compatibility, not by exact type.
            MethodInfo converter = FindConnectionInfoConverter(
                connectionInfoConverterType, uiConnectionInfo.GetType());
            if (converter == null)
            {
                throw new MissingMethodException(
                    connectionInfoConverterType.FullName,
                    "GetCoreConnectionInfo(" + uiConnectionInfo.GetType().FullName + ")");
            }

            object coreConnectionInfo;
            try
            {
                // The converter is static, so the target passed to Invoke is null.
                coreConnectionInfo = converter.Invoke(null, new object[] { uiConnectionInfo });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            if (coreConnectionInfo == null)
            {
                throw new InvalidOperationException(
                    "The SSMS connection-info converter returned no descriptor.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            ConstructorInfo constructor = FindCompatibleConstructor(
                serverConnectionType, coreConnectionInfo.GetType());
            if (constructor == null)
            {
                throw new MissingMethodException(
                    serverConnectionType.FullName,
                    ".ctor(" + coreConnectionInfo.GetType().FullName + ")");
            }

            // Declared outside the try, so the catch can dispose whatever was created before a
            // failure.
            object serverConnection = null;
            object sqlConnection = null;
            try
            {
                serverConnection = constructor.Invoke(new object[] { coreConnectionInfo });
                sqlConnection = serverConnectionType.GetProperty(
                        "SqlConnectionObject", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(serverConnection);
                if (sqlConnection == null)
                {
                    throw new MissingMemberException(
                        serverConnectionType.FullName, "SqlConnectionObject");
                }

                cancellationToken.ThrowIfCancellationRequested();
                // On success both host objects go to the session, and nothing here disposes them.
                return new ReflectionMetadataQuerySession(
                    request, sqlConnection, serverConnection);
            }
            catch
            {
                DisposeContained(sqlConnection);
                // The reference check stops the same object from being disposed twice when the
                // property returns the server connection itself.
                if (!ReferenceEquals(sqlConnection, serverConnection))
                {
                    DisposeContained(serverConnection);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the first public static GetCoreConnectionInfo, matched by ordinal name, with one
        /// parameter that accepts the argument type. A parameter declared as object, for example,
        /// accepts any argument. The result depends on the order GetMethods returns, which
        /// reflection does not guarantee.
        /// </summary>
        private static MethodInfo FindConnectionInfoConverter(Type owner, Type argumentType)
        {
            foreach (MethodInfo method in owner.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (!StringComparer.Ordinal.Equals(
                    method.Name, "GetCoreConnectionInfo"))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 &&
                    parameters[0].ParameterType.IsAssignableFrom(argumentType))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the first public one-argument constructor whose parameter accepts the argument
        /// type. As with the converter, ties are decided by reflection's unspecified order.
        /// </summary>
        private static ConstructorInfo FindCompatibleConstructor(Type owner, Type argumentType)
        {
            foreach (ConstructorInfo constructor in owner.GetConstructors(
                BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                if (parameters.Length == 1 &&
                    parameters[0].ParameterType.IsAssignableFrom(argumentType))
                {
                    return constructor;
                }
            }

            return null;
        }

        /// <summary>
        /// A null or non-disposable value is skipped, because the "as" cast yields null and the
        /// null-conditional call does nothing.
        /// </summary>
        private static void DisposeContained(object value)
        {
            try
            {
                (value as IDisposable)?.Dispose();
            }
            catch
            {
                // Contained host-object cleanup must not replace the original
                // failure.
            }
        }
    }
}
