namespace SytaFen.Core.Navigation;

/// <summary>
/// Kinds of SQL object that a navigation reference can point at.
/// </summary>
public enum SqlObjectReferenceKind
{
    TableOrView,
    StoredProcedure,
    ScalarFunction,
    TableValuedFunction,
    Sequence
}
