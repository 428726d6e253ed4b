/*
 * Defines block-level SQL snippets and the suggestion objects that carry them into completion.
 * SmartTemplateCatalog builds its built-in definitions once, through Define, which strips [[ ]]
 * markers and records each marked span as a placeholder offset into the stripped text. Definitions
 * combines these with user snippets, and display and help text are localized when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SytaFen.Core.Localization;

namespace SytaFen.Core.Completion {
    /// <summary>Describes a block-level SQL template with stable placeholder offsets.</summary>
    public sealed class SmartTemplateDefinition {
        /// <summary>
        /// Holds a catalog key for built-in templates and literal text for user-defined ones; the
        /// getters below choose how to read them.
        /// </summary>
        private readonly string displayText;
        private readonly string description;

        internal SmartTemplateDefinition(
            SmartTemplateKind kind,
            string trigger,
            string displayText,
            string description,
            string templateText,
            IEnumerable<CompletionPlaceholder> placeholders) {
            Kind = kind;
            Trigger = trigger;
            this.displayText = displayText;
            this.description = description;
            TemplateText = templateText;
            // Copies the given placeholders, so later changes to the caller's sequence do not
            // reach the definition.
            Placeholders = new System.Collections.ObjectModel.ReadOnlyCollection<CompletionPlaceholder>(
                new List<CompletionPlaceholder>(placeholders));
        }

        /// <summary>Gets the stable template identity.</summary>
        public SmartTemplateKind Kind { get; }

        /// <summary>Gets the typed SQL keyword prefix that selects this template.</summary>
        public string Trigger { get; }

        /// <summary>Gets the public candidate text.</summary>
        public string DisplayText {
            get {
                // A user-defined template shows its own text plus a localized personal suffix,
                // while a built-in looks its key up in the catalog.
                return Kind == SmartTemplateKind.UserDefined
                    ? displayText + UiText.Get("Snippet.PersonalSuffix")
                    : UiText.CatalogText(displayText);
            }
        }

        /// <summary>Gets the help text shown in the completion details panel.</summary>
        public string Description {
            // Every user-defined template shares one localized help text, and the stored
            // description is not used.
            get { return Kind == SmartTemplateKind.UserDefined ? UiText.Get("Snippet.PersonalHelp") : UiText.CatalogText(description); }
        }

        /// <summary>Gets the SQL snippet without completion markup.</summary>
        public string TemplateText { get; }

        /// <summary>Gets the placeholders in caret traversal order.</summary>
        public IReadOnlyList<CompletionPlaceholder> Placeholders { get; }
    }

    /// <summary>A concrete block-template candidate for one typed trigger.</summary>
    public sealed class SmartTemplateSuggestion {
        /// <summary>
        /// The suggestion's display, filter and help text all come from the definition. The filter
        /// text is the trigger plus the word template, such as while template.
        /// </summary>
        internal SmartTemplateSuggestion(SmartTemplateDefinition definition, string insertText, CompletionEdit edit) {
            Definition = definition;
            InsertText = insertText;
            Edit = edit;
        }

        /// <summary>Gets the matched template definition.</summary>
        public SmartTemplateDefinition Definition { get; }

        /// <summary>Gets the completion display text.</summary>
        public string DisplayText { get { return Definition.DisplayText; } }

        /// <summary>Gets the filter text consistently shown by IntelliSense.</summary>
        public string FilterText { get { return Definition.Trigger + " template"; } }

        /// <summary>Gets the concise template description.</summary>
        public string Description { get { return Definition.Description; } }

        /// <summary>Gets the neutral insertion text.</summary>
        public string InsertText { get; }

        /// <summary>Gets the replacement range.</summary>
        public CompletionEdit Edit { get; }
    }

    /// <summary>Closed set of read-only SmartTemplate block definitions.</summary>
    public static class SmartTemplateCatalog {
        /// <summary>
        /// Built once on first use. A markup error in any template makes Define throw during static
        /// initialization, which fails the whole catalog. The ssf entry has no markers, so it has
        /// no placeholders.
        /// </summary>
        private static readonly IReadOnlyList<SmartTemplateDefinition> Items = new System.Collections.ObjectModel.ReadOnlyCollection<SmartTemplateDefinition>(new[] {
            Define(
                SmartTemplateKind.Foreach,
                "foreach",
                "Template.Foreach",
                "Template.ForeachHelp",
@"DECLARE @Item int;

DECLARE ItemCursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT
        Id
    FROM dbo.[[TableName]];

OPEN ItemCursor;

FETCH NEXT FROM ItemCursor INTO @Item;

WHILE @@FETCH_STATUS = 0
BEGIN
    -- TODO: Add loop body.

    FETCH NEXT FROM ItemCursor INTO @Item;
END;

CLOSE ItemCursor;
DEALLOCATE ItemCursor;"),
            Define(
                SmartTemplateKind.While,
                "while",
                "Template.While",
                "Template.WhileHelp",
@"WHILE [[1 = 1]]
BEGIN
    -- TODO: Add loop body.
END;"),
            Define(
                SmartTemplateKind.IfElse,
                "if",
                "Template.If",
                "Template.IfHelp",
@"IF [[1 = 1]]
BEGIN
    -- TODO: Add true branch.
END
ELSE
BEGIN
    -- TODO: Add false branch.
END;"),
            Define(
                SmartTemplateKind.TryCatch,
                "try",
                "Template.Try",
                "Template.TryHelp",
@"BEGIN TRY
    -- [[TODO: Add statements.]]
END TRY
BEGIN CATCH
    -- TODO: Handle the error.

    THROW;
END CATCH;"),
            Define(
                SmartTemplateKind.Transaction,
                "tran",
                "Template.Transaction",
                "Template.TransactionHelp",
@"BEGIN TRY
    BEGIN TRANSACTION;

    -- [[TODO: Add transactional statements.]]

    COMMIT TRANSACTION;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
        ROLLBACK TRANSACTION;

    THROW;
END CATCH;"),
            Define(SmartTemplateKind.SelectStarFrom, "ssf", "SELECT * FROM", "Template.SelectHelp", "SELECT * FROM ")
        });

        /// <summary>Gets a read-only snapshot of built-in and configured personal templates.</summary>
        public static IReadOnlyList<SmartTemplateDefinition> Definitions {
            // Builds a new array on each read, built-ins first, and reads the user snippets anew
            // each time.
            get { return Items.Concat(SqlUserSnippetCatalog.Definitions).ToArray(); }
        }

        internal static IReadOnlyList<SmartTemplateDefinition> BuiltInDefinitions { get { return Items; } }

        /// <summary>
        /// Text outside markers is copied as is, and each marked value is copied without its
        /// brackets. It becomes a placeholder at its offset in the copied text, with the value's
        /// length. WHILE [[1 = 1]] becomes WHILE 1 = 1, with a placeholder at 6 of length 5.
        /// </summary>
        private static SmartTemplateDefinition Define(
            SmartTemplateKind kind,
            string trigger,
            string displayText,
            string description,
            string markedTemplate,
            string firstPlaceholderValue = null) {
            var text = new StringBuilder(markedTemplate.Length);
            var placeholders = new List<CompletionPlaceholder>();
            int scan = 0;
            while (scan < markedTemplate.Length) {
                int start = markedTemplate.IndexOf("[[", scan, StringComparison.Ordinal);
                if (start < 0) {
                    text.Append(markedTemplate, scan, markedTemplate.Length - scan);
                    break;
                }

                text.Append(markedTemplate, scan, start - scan);
                int end = markedTemplate.IndexOf("]]", start + 2, StringComparison.Ordinal);
                // Rejects an unclosed marker or an empty [[]], so each placeholder is at least one
                // character long.
                if (end < 0 || end == start + 2) {
                    throw new InvalidOperationException("Smart template placeholder markup is invalid.");
                }

                string value = markedTemplate.Substring(start + 2, end - start - 2);
                placeholders.Add(new CompletionPlaceholder(text.Length, value.Length));
                text.Append(value);
                scan = end + 2;
            }

            // Placeholders stay in order of appearance unless firstPlaceholderValue is given. In
            // that case the ones whose text equals it move to the front, and the rest follow by
            // position.
            if (!string.IsNullOrEmpty(firstPlaceholderValue)) {
                placeholders = placeholders
                    .OrderBy(item => string.Equals(text.ToString(item.Start, item.Length), firstPlaceholderValue, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(item => item.Start)
                    .ToList();
            }

            return new SmartTemplateDefinition(kind, trigger, displayText, description, text.ToString(), placeholders);
        }
    }
}
