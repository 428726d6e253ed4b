/*
 * Reads and writes settings through an ILocalSettingsStore and turns failures into fallbacks. Load
 * yields Default for blank text or any exception, including unsupported versions and validation
 * errors. TrySave reports write or serialization failure as false.
 */
using System;

namespace SytaFen.Core.Settings
{
    /// <summary>Repository that always returns usable settings after missing or invalid input.</summary>
    public sealed class SytaFenSettingsRepository
    {
        private readonly ILocalSettingsStore store;

        public SytaFenSettingsRepository(ILocalSettingsStore store)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public SytaFenSettings Load()
        {
            try
            {
                string value = store.Read();
                // Whitespace-only text counts as absent and skips deserialization.
                return string.IsNullOrWhiteSpace(value) ? SytaFenSettings.Default : SytaFenSettingsSerializer.Deserialize(value);
            }
            catch
            {
                return SytaFenSettings.Default;
            }
        }

        public bool TrySave(SytaFenSettings settings)
        {
            // A null argument throws, because this check runs outside the try.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            try { store.Write(SytaFenSettingsSerializer.Serialize(settings)); return true; }
            catch { return false; }
        }
    }
}
