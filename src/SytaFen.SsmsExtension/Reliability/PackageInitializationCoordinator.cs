/*
 * Runs start-up steps one after another, awaiting each one, and turns any exception from a step
 * into a call to the record callback so the remaining steps still run.
 */
namespace SytaFen.SsmsExtension.Reliability
{
    using System;
    using System.Threading.Tasks;
    using SytaFen.Core.Reliability;

    /// <summary>
    /// Runs the package's start-up steps so that one failing feature is
    /// recorded and contained while the other features still start.
    /// </summary>
    internal sealed class PackageInitializationCoordinator
    {
        private readonly Action<string, Exception> record;

        internal PackageInitializationCoordinator(Action<string, Exception> record)
        {
            this.record = record ?? throw new ArgumentNullException(nameof(record));
        }

        internal async Task InitializeAsync(params Func<Task>[] steps)
        {
            foreach (var step in steps)
            {
                try
                {
                    await step();
                }
                catch (Exception exception)
                {
                    ContainPackageFailure(exception, record);
                }
            }
        }

        internal static void ContainPackageFailure(Exception exception, Action<string, Exception> record)
        {
            try
            {
                // A failure inside record is swallowed too, so a throwing recorder cannot end
                // start-up; record may be null when this is called directly.
                record?.Invoke(ReliabilityDiagnosticCodes.Package, exception);
            }
            catch
            {
            }
        }
    }
}
