using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Before Initialize is called, both methods see a null adapter service and report the buffer
    /// as not SQL or its service as unavailable.
    /// </summary>
    internal static class SqlEditorDetector
    {
        // The SQL language service GUID registered by SSMS for SQL editor buffers.
        internal static readonly Guid SqlLanguageService = new Guid("c4d96929-a9b0-42cc-b3e0-adac0435d7f2");

        private static IVsEditorAdaptersFactoryService adapters;

        internal static void Initialize(IVsEditorAdaptersFactoryService adapterService)
        {
            adapters = adapterService;
        }

        // A SQL editor is any buffer whose registered language service is the SQL language service.
        // Any failure is treated as "not a SQL editor".
        internal static bool IsSqlBuffer(ITextBuffer buffer)
        {
            try
            {
                // This is null before Initialize or when the buffer has no adapter, and the buffer
                // then counts as not SQL.
                var lines = adapters?.GetBufferAdapter(buffer);
                return lines != null
                    && lines.GetLanguageServiceID(out var serviceId) == VSConstants.S_OK
                    && serviceId == SqlLanguageService;
            }
            catch (Exception exception)
            {
                // Logged under a fixed code so failures in detection can be found in the log.
                ExtensionLog.Record("SA-RLY-EDT-001", exception);
                return false;
            }
        }

        // Diagnostics only: which language service owns this buffer, with a label for the SQL service.
        internal static string DescribeLanguageService(ITextBuffer buffer)
        {
            try
            {
                var lines = adapters?.GetBufferAdapter(buffer);
                // A missing adapter and a failed language-service lookup are reported the same
                // way.
                if (lines == null || lines.GetLanguageServiceID(out var serviceId) != VSConstants.S_OK)
                {
                    return "(unavailable)";
                }
                return serviceId == SqlLanguageService
                    ? serviceId + " (registered SSMS SQL language service)"
                    : serviceId.ToString();
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("language-service-diagnostics", exception);
                return "(unavailable)";
            }
        }
    }
}
