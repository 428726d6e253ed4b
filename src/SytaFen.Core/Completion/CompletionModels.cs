/*
 * Shared completion enums: keyword casing, matching mode, match quality, commit actions, object
 * suggestion kinds, placeholder navigation and termination reasons, and the SQL type contexts.
 */
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// AlterAssistantService renders Preserve the same as Uppercase, since it only checks for
    /// Lowercase.
    /// </summary>
    public enum KeywordCaseStyle { Uppercase, Lowercase, Preserve }
    public enum CompletionMatchingMode { Smart, PrefixOnly }
    /// <summary>
    /// The declared order is the sort order for ALTER suggestions: Exact ranks first and None last.
    /// </summary>
    public enum CompletionMatchKind { Exact, Prefix, Segment, Contains, None }
    public enum CompletionCommitAction { None, Commit, Dismiss }
    public enum DatabaseObjectSuggestionKind { Schema, Table, View, StoredProcedure, TableValuedFunction, BuiltInFunction }
    public enum PlaceholderNavigation { Next, Previous, Escape }
    public enum PlaceholderTerminationReason
    {
        None,
        Completed,
        Escape,
        CaretEscaped,
        ViewClosed,
        BufferMismatch,
        UnexpectedDocumentChange,
        BoundsInvalid,
        OperationLimitReached
    }
    public enum SqlTypeContextKind
    {
        None,
        Declare,
        CreateTableColumn,
        AlterTableAddColumn,
        ModuleParameter,
        FunctionReturn
    }
}
