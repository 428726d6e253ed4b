/*
 * Opens a new SSMS script document for a connection request and writes a script into it, all on
 * the UI thread through the executor. Four checks run in order: the stored descriptor for the
 * request must exist, its context must equal `request.Connection`, and its `UIConnectionInfo` and
 * the script factory must both resolve. A single matching `CreateNewBlankScript` overload is then
 * invoked reflectively, and the returned view is handed to the document writer. Each failure
 * returns a result naming the stage reached: `editor-context`, `editor-create` or `editor-write`.
 */
namespace SytaFen.SsmsExtension.Navigation;

using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Metadata;

/// <summary>
/// Opens an editable SSMS SQL document on the connection bound to a completion descriptor.
/// The document is created through the SSMS script factory's CreateNewBlankScript with the
/// descriptor's UIConnectionInfo, and the script text is then written through the returned
/// document view. There is no SMO/ADO.NET fallback — a failed open is a truthful failure,
/// not a working-looking replacement. Reflection keeps UIConnectionInfo and SqlPackageBase
/// assemblies out of this project's references.
/// </summary>
internal sealed class SsmsObjectDefinitionDocumentOpener : IObjectDefinitionDocumentOpener
{
    /// <summary>
    /// Runs the whole open on the UI thread and carries the caller's cancellation token.
    /// </summary>
    private readonly IUiThreadOperationExecutor uiThread;

    /// <summary>
    /// Returns the script factory object, or null when it cannot be resolved.
    /// </summary>
    private readonly Func<object?> scriptFactoryProvider;

    /// <summary>
    /// Maps a request to its stored SSMS connection descriptor, or null.
    /// </summary>
    private readonly Func<MetadataConnectionRequest, object?> descriptorProvider;

    /// <summary>
    /// Reads the connection context of a descriptor, which must equal the request's connection
    /// before any document is created.
    /// </summary>
    private readonly Func<object?, ConnectionContextInfo?> descriptorContextProvider;

    /// <summary>
    /// Receives the object returned by `CreateNewBlankScript` and writes the script into it.
    /// </summary>
    private readonly IObjectDefinitionDocumentWriter documentWriter;

    /// <summary>
    /// The default wiring uses the SSMS service cache, the active descriptor store and the context
    /// bridge.
    /// </summary>
    internal SsmsObjectDefinitionDocumentOpener()
        : this(
            SsmsUiThreadOperationExecutor.Instance,
            ResolveScriptFactory,
            ResolveDescriptor,
            descriptor => SsmsConnectionContextBridge.TryGetActiveContext(() => descriptor),
            new SsmsObjectDefinitionDocumentWriter())
    {
    }

    internal SsmsObjectDefinitionDocumentOpener(
        IUiThreadOperationExecutor uiThread,
        Func<object?> scriptFactoryProvider,
        Func<MetadataConnectionRequest, object?> descriptorProvider,
        Func<object?, ConnectionContextInfo?> descriptorContextProvider,
        IObjectDefinitionDocumentWriter? documentWriter = null)
    {
        // Every provider is required; only the writer falls back to a default.
        this.uiThread = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
        this.scriptFactoryProvider = scriptFactoryProvider
            ?? throw new ArgumentNullException(nameof(scriptFactoryProvider));
        this.descriptorProvider = descriptorProvider
            ?? throw new ArgumentNullException(nameof(descriptorProvider));
        this.descriptorContextProvider = descriptorContextProvider
            ?? throw new ArgumentNullException(nameof(descriptorContextProvider));
        this.documentWriter = documentWriter ?? new SsmsObjectDefinitionDocumentWriter();
    }

    public Task<ObjectDefinitionDocumentOpenResult> OpenAsync(
        MetadataConnectionRequest request,
        string script,
        CancellationToken cancellationToken)
    {
        // Argument checks run on the calling thread before any UI work is scheduled.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(script))
        {
            throw new ArgumentException("A script is required.", nameof(script));
        }

        return uiThread.RunAsync(() => OpenOnUiThread(request, script), cancellationToken);
    }

    /// <summary>
    /// `stage` is advanced before each step, so a failure or exception reports the last stage
    /// reached.
    /// </summary>
    private ObjectDefinitionDocumentOpenResult OpenOnUiThread(MetadataConnectionRequest request, string script)
    {
        var stage = "editor-context";
        try
        {
            var descriptor = descriptorProvider(request);
            // A descriptor bound to a different connection than the request is refused rather than
            // used.
            if (descriptor is null
                || !request.Connection.Equals(descriptorContextProvider(descriptor)))
            {
                return ObjectDefinitionDocumentOpenResult.Failure(stage);
            }

            // Read by reflection; a descriptor type without a public instance `UIConnectionInfo`
            // property yields null and fails at `editor-context`.
            var connectionInfo = descriptor.GetType().GetProperty(
                    "UIConnectionInfo",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(descriptor);
            var factory = scriptFactoryProvider();
            if (connectionInfo is null || factory is null)
            {
                return ObjectDefinitionDocumentOpenResult.Failure(stage);
            }

            stage = "editor-create";
            // Overloads are matched against the runtime type of the connection info.
            var method = FindCreateNewBlankScript(factory.GetType(), connectionInfo.GetType());
            if (method is null)
            {
                return ObjectDefinitionDocumentOpenResult.Failure(stage);
            }

            var sqlType = method.GetParameters()[0].ParameterType;
            // Case-sensitive parse; `FindCreateNewBlankScript` already required `Sql` to be
            // defined on this enum.
            var sql = Enum.Parse(sqlType, "Sql", ignoreCase: false);
            // The third parameter, an `IDbConnection`-assignable type, is passed null.
            var result = method.Invoke(factory, new[] { sql, connectionInfo, null });
            if (result is null)
            {
                return ObjectDefinitionDocumentOpenResult.Failure(stage);
            }

            stage = "editor-write";
            // The write stage fails when the writer returns false for the created view.
            return documentWriter.TryWrite(result, script)
                ? ObjectDefinitionDocumentOpenResult.Success()
                : ObjectDefinitionDocumentOpenResult.Failure(stage);
        }
        catch (Exception exception)
        {
            // The exception is kept in the result together with the stage it interrupted.
            return ObjectDefinitionDocumentOpenResult.Failure(stage, exception);
        }
    }

    // Same-named overloads differ in connection-info type: an exact match wins, and more
    // than one assignable candidate without an exact match is refused. Never invoke on a guess.
    internal static MethodInfo? FindCreateNewBlankScript(
        Type factoryType,
        Type connectionInfoType)
    {
        // Holds the single assignable-but-not-exact overload seen so far.
        MethodInfo? fallback = null;
        foreach (var method in factoryType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!string.Equals(method.Name, "CreateNewBlankScript", StringComparison.Ordinal))
            {
                continue;
            }

            var parameters = method.GetParameters();
            // Candidates must take three parameters: an enum defining `Sql`, a type accepting the
            // connection info, and an `IDbConnection`-assignable type.
            if (parameters.Length != 3
                || !parameters[0].ParameterType.IsEnum
                || !Enum.IsDefined(parameters[0].ParameterType, "Sql")
                || !parameters[1].ParameterType.IsAssignableFrom(connectionInfoType)
                || !typeof(System.Data.IDbConnection).IsAssignableFrom(parameters[2].ParameterType))
            {
                continue;
            }

            if (parameters[1].ParameterType == connectionInfoType)
            {
                return method;
            }

            // Example: overloads taking a base type and an interface, both assignable and neither
            // exact, make the second one return null here.
            if (fallback is not null)
            {
                return null;
            }

            fallback = method;
        }

        // Null when no overload qualified; otherwise the one assignable candidate.
        return fallback;
    }

    private static object? ResolveScriptFactory()
    {
        // With `throwOnError: false`, a type that cannot be found yields null and the factory
        // resolves to null.
        var cache = Type.GetType(
            "Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache, SqlPackageBase",
            throwOnError: false);
        return cache?.GetProperty("ScriptFactory", BindingFlags.Public | BindingFlags.Static)
            ?.GetValue(null);
    }

    /// <summary>
    /// Null when the store holds no descriptor for the request.
    /// </summary>
    private static object? ResolveDescriptor(MetadataConnectionRequest request)
        => SsmsActiveConnectionDescriptorStore.TryGet(request, out var descriptor) ? descriptor : null;
}
