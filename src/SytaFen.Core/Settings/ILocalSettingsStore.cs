namespace SytaFen.Core.Settings
{
    /// <summary>Local storage for the serialized settings text.</summary>
    public interface ILocalSettingsStore
    {
        /// <summary>
        /// Implementations hold raw text only; the settings layer owns its format and version.
        /// </summary>
        string Read();
        void Write(string value);
    }
}
