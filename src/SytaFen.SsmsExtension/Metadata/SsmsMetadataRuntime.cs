/*
 * Builds the metadata services as lazily created process-wide singletons. Provider, acquisition
 * service, signature catalog, refresh controller and object-details source are each built on first
 * access and reach their dependencies through the other lazy properties. The Created flags,
 * FreshnessDiagnostics and ShutdownAsync inspect or stop the graph without forcing it into
 * existence. The thread-pool scheduler runs each piece of work with Task.Run and discards the
 * resulting task.
 */
namespace SytaFen.SsmsExtension.Metadata;

using System;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Procedures;

internal sealed class ThreadPoolMetadataRefreshScheduler : IMetadataRefreshScheduler
{
    internal static readonly ThreadPoolMetadataRefreshScheduler Instance = new();

    private ThreadPoolMetadataRefreshScheduler()
    {
    }

    public void Schedule(Func<Task> work)
    {
        if (work is null)
        {
            throw new ArgumentNullException(nameof(work));
        }

        // The task is not observed, so the work must contain its own failures, as
        // RefreshContainedAsync does.
        Task.Run(work);
    }
}

internal static class SsmsMetadataRuntime
{
    /// <summary>
    /// Each Lazy uses the default thread-safe mode, so every service is built once even under
    /// concurrent first access.
    /// </summary>
    private static readonly Lazy<MetadataSnapshotStore> LazySnapshots = new(
        static () => new MetadataSnapshotStore());

    private static readonly Lazy<EditorContextRegistry> LazyEditorContexts = new(
        static () => new EditorContextRegistry());

    private static readonly Lazy<IMetadataProvider> LazyProvider = new(
        CreateProvider);

    private static readonly Lazy<MetadataAcquisitionService> LazyAcquisition = new(
        static () => new MetadataAcquisitionService(
            Provider,
            procedureSignatureObserver: DiagnosticsRuntime.ProcedureSignatures,
            objectReferenceObserver: DiagnosticsRuntime.ObjectReferences));

    private static readonly Lazy<SsmsProcedureSignatureSource> LazySignatureCatalog = new(
        static () => new SsmsProcedureSignatureSource(Acquisition));

    private static readonly Lazy<SsmsMetadataRefreshController> LazyRefreshController = new(
        CreateController);

    private static readonly Lazy<IMetadataObjectDetailsSource> LazyObjectDetails = new(
        static () => new SsmsMetadataObjectDetailsSource(RefreshController, EditorContexts, false));

    internal static MetadataSnapshotStore Snapshots => LazySnapshots.Value;

    internal static EditorContextRegistry EditorContexts => LazyEditorContexts.Value;

    internal static IMetadataProvider Provider => LazyProvider.Value;

    internal static MetadataAcquisitionService Acquisition => LazyAcquisition.Value;

    private static SsmsProcedureSignatureSource SignatureCatalog => LazySignatureCatalog.Value;

    internal static IMetadataRefreshController RefreshController => LazyRefreshController.Value;

    internal static IMetadataObjectDetailsSource ObjectDetails => LazyObjectDetails.Value;

    internal static IProcedureSignatureSource ProcedureSignatures => SignatureCatalog;

    /// <summary>
    /// True once any service in the provider chain has been built; the snapshot store and editor
    /// registry are not counted.
    /// </summary>
    internal static bool HeavyServicesCreated =>
        LazyProvider.IsValueCreated ||
        LazyAcquisition.IsValueCreated ||
        LazySignatureCatalog.IsValueCreated ||
        LazyRefreshController.IsValueCreated ||
        LazyObjectDetails.IsValueCreated;

    internal static bool ProviderCreated => LazyProvider.IsValueCreated;

    internal static bool AcquisitionCreated => LazyAcquisition.IsValueCreated;

    internal static bool SignatureCatalogCreated => LazySignatureCatalog.IsValueCreated;

    internal static bool RefreshControllerCreated => LazyRefreshController.IsValueCreated;

    internal static bool ObjectDetailsCreated => LazyObjectDetails.IsValueCreated;

    /// <summary>
    /// Creates the controller and its dependencies if needed; the cast depends on the controller
    /// that CreateController builds.
    /// </summary>
    internal static MetadataCacheDiagnostics CacheDiagnostics =>
        ((SsmsMetadataRefreshController)RefreshController).GetCacheDiagnostics();

    /// <summary>
    /// Unlike CacheDiagnostics, this never creates the controller and reports not-observed until it
    /// exists.
    /// </summary>
    internal static string FreshnessDiagnostics =>
        LazyRefreshController.IsValueCreated
            ? LazyRefreshController.Value.FreshnessDiagnostics
            : "Latest automatic metadata freshness: not-observed" + Environment.NewLine;

    /// <summary>
    /// Builds the session chain of host-managed source, broker and adapter, and wraps the adapter
    /// in the SSMS provider.
    /// </summary>
    private static IMetadataProvider CreateProvider()
    {
        var adapter = new SsmsMetadataSessionAdapter(
            new SsmsMetadataSessionBroker(
                new SsmsHostManagedMetadataSessionSource()));
        return new SsmsMetadataProvider(
            adapter,
            diagnosticsObserver: null,
            referenceObserver: DiagnosticsRuntime.ObjectReferences);
    }

    /// <summary>
    /// Avoids creating the controller only to shut it down.
    /// </summary>
    internal static Task ShutdownAsync() =>
        LazyRefreshController.IsValueCreated
            ? LazyRefreshController.Value.ShutdownAsync()
            : Task.CompletedTask;

    /// <summary>
    /// The freshness coordinator receives the provider's catalog fingerprint method; the cast
    /// requires Provider to be the SSMS provider that CreateProvider builds.
    /// </summary>
    private static SsmsMetadataRefreshController CreateController()
    {
        return new SsmsMetadataRefreshController(
            Acquisition,
            Snapshots,
            signaturePreloader: SignatureCatalog,
            freshness: new MetadataFreshnessCoordinator(
                ((SsmsMetadataProvider)Provider).GetCatalogFingerprintAsync));
    }
}
