/*
 * Destinations for generated data scripts: none, a new query window, or a file.
 */
namespace SytaFen.SsmsExtension.DataScripting
{
    internal enum ScriptOutputKind
    {
        None,
        NewQuery,
        File,
    }
}
