using SytaFen.Core.Metadata;
namespace SytaFen.Core.DataScripting
{
    public enum DataReadKind { Preview, Count, Generate }
    public enum DataScriptError { UnsupportedValue, MemoryLimit }
}
