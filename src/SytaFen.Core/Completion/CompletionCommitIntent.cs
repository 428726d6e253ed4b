/*
 * Names the kinds of completion commit. The last four members are aliases that share the value of
 * an earlier member, so QualifiedObject == ObjectName and JoinKeyword == JoinKeywordOn both hold.
 */
namespace SytaFen.Core.Completion
{
    internal enum CompletionCommitIntent
    {
        Standard,
        Keyword,
        BuiltInFunction,
        ObjectName,
        Column,
        ProcedureExecution,
        AlterCategory,
        AlterObjectTarget,
        CreateTemplate,
        CreateCategory,
        SqlType,
        LocalVariable,
        SmartTemplate,
        SmartJoin,
        JoinKeywordOn,
        JoinCondition,
        /// <summary>
        /// Aliases add no new values, so a switch cannot list both an alias and the member it
        /// equals.
        /// </summary>
        QualifiedObject = ObjectName,
        StoredProcedure = ProcedureExecution,
        JoinKeyword = JoinKeywordOn,
        AlterBehavior = AlterObjectTarget,
    }
}
