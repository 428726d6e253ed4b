/*
 * Clamps a tab's saved caret and selection to the length of the text now in the editor, so
 * restored positions always fall inside the text.
 */
namespace SytaFen.Core.SessionRecovery
{
    public sealed class SessionRecoverySelection
    {
        private SessionRecoverySelection(int caret, int start, int length)
        { CaretPosition = caret; SelectionStart = start; SelectionLength = length; }
        public int CaretPosition { get; }
        public int SelectionStart { get; }
        public int SelectionLength { get; }
        /// <summary>
        /// For example, with text length 10, a start of 8 and a length of 5 become start 8 and
        /// length 2; a negative start becomes 0; a negative text length acts as 0. The caret is
        /// clamped on its own, apart from the selection.
        /// </summary>
        public static SessionRecoverySelection Clamp(SessionRecoveryTabState tab, int currentTextLength)
        {
            if (tab == null) throw new System.ArgumentNullException(nameof(tab));
            var max = System.Math.Max(0, currentTextLength);
            var start = System.Math.Max(0, System.Math.Min(max, tab.SelectionStart));
            var length = System.Math.Min(System.Math.Max(0, tab.SelectionLength), max - start);
            var caret = System.Math.Max(0, System.Math.Min(max, tab.CaretPosition));
            return new SessionRecoverySelection(caret, start, length);
        }
    }
}
