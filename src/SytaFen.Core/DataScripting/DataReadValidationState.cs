/*
 * Declares the outcomes of validating a data read: valid, or the syntax, column, construct,
 * expression, editor, table or limit problem found.
 */
using SytaFen.Core.Completion;
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.DataScripting
{
    public enum DataReadValidationState
    {
        Valid,
        SyntaxInvalid,
        UnknownColumn,
        UnsupportedConstruct,
        UnsafeExpression,
        NoEditor,
        NoTable,
        NoColumns,
        InvalidLimit
    }
}
