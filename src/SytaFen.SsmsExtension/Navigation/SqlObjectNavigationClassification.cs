using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>Registers the object-link classification type that the navigation tagger asks the registry for.</summary>
    internal static class SqlObjectNavigationClassification
    {
        /// <summary>
        /// Exported under MarkerType so both the registry lookup and the underline format find this
        /// type by that name.
        /// </summary>
        [Export]
        [Name(SqlObjectNavigationController.MarkerType)]
        internal static ClassificationTypeDefinition? MarkerType;
    }
}
