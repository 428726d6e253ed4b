/*
 * Declares four status enums for data scripting: pipeline stages ending in cancellation, context
 * change, ready or failure; grid menu states; grid discovery steps; and reasons a grid capture
 * becomes invalid.
 */
namespace SytaFen.SsmsExtension.DataScripting
{
    internal enum DataScriptStage
    {
        None,
        Host,
        Capture,
        Metadata,
        Validate,
        Read,
        Serialize,
        Output,
        Cancelled,
        ContextChanged,
        Ready,
        Failed,
    }

    internal enum GridMenuState
    {
        None,
        Captured,
        CommandRunning,
        Completed,
        Invalidated,
        Failed,
    }

    internal enum GridDiscoveryStage
    {
        None,
        MenuOpen,
        NativeOwner,
        WpfMenu,
        Status,
    }

    internal enum GridInvalidation
    {
        None,
        MenuClosed,
        Replaced,
        Unavailable,
        SelectionChanged,
        GenerationMismatch,
        CaptureFailed,
        Completed,
    }
}
