/*
 * Declares the smart template kinds and the side effects a completion can cause, with a sink that
 * records each side effect.
 */
namespace SytaFen.Core.Completion
{
    public enum SmartTemplateKind
    {
        Foreach,
        While,
        IfElse,
        TryCatch,
        Transaction,
        SelectStarFrom,
        UserDefined,
        AlterStepMenu
    }

    public enum CompletionSideEffect
    {
        TextEdit,
        QueryExecution,
        DatabaseModification
    }

    public interface ICompletionSideEffectSink
    {
        void Record(CompletionSideEffect sideEffect);
    }
}
