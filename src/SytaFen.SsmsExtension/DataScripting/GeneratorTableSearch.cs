/*
 * Wraps a contains-text picker over a combo box, matching tables by qualified name; views are
 * filtered out both at construction and on each Replace, and Dispose disposes the picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using SytaFen.Core.DataScripting;
using SytaFen.SsmsExtension.Controls;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>Contains-text search over qualified names and editable combo text.</summary>
    internal sealed class GeneratorTableSearch : IDisposable
    {
        private readonly ContainsTextPicker<ScriptObject> search;
        internal GeneratorTableSearch(ComboBox picker, IEnumerable<ScriptObject> tables)
        { search = new ContainsTextPicker<ScriptObject>(picker, tables.Where(t => !t.IsView), t => t.QualifiedName); }
        internal void Replace(IEnumerable<ScriptObject> tables) { search.Replace(tables.Where(t => !t.IsView)); }
        public void Dispose() { search.Dispose(); }
    }
}
