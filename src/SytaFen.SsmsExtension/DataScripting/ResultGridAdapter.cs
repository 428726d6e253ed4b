/*
 * Wraps a results-grid control, its tab page and its result-set object, all reached by reflection,
 * and exposes rows, columns, selection and cell values through IResultGridSource. FromWindow
 * climbs from a native handle to the grid and its page, checks the shape of the result set, and
 * finds the index whose grid and result set both match. The adapter keeps only weak references
 * plus the window handles captured at construction. IsAlive and IsCurrent use these later to
 * notice disposal, handle re-creation or the page swapping its result set. Helper lookups throw on
 * a missing member, so a changed host shape fails loudly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.DataScripting
{
    internal sealed class ResultGridAdapter : IResultGridSource
    {
        /// <summary>
        /// Weak references keep the adapter from holding the grid, page or result alive. Storage
        /// and schema are captured only so IsCurrent can confirm that the result set still holds
        /// the same objects.
        /// </summary>
        private readonly WeakReference gridReference;
        private readonly WeakReference pageReference;
        private readonly WeakReference resultReference;
        private readonly WeakReference storageReference;
        private readonly WeakReference schemaReference;
        /// <summary>
        /// Handles captured at construction let IsAlive notice a control whose window was
        /// recreated.
        /// </summary>
        private readonly IntPtr gridHandle;
        private readonly IntPtr pageHandle;
        /// <summary>
        /// These accessors throw the unavailable error once the target has been collected or is the
        /// wrong type.
        /// </summary>
        private System.Windows.Forms.Control grid => gridReference.Target as System.Windows.Forms.Control
            ?? throw GridCommandContext.Unavailable();
        private System.Windows.Forms.Control page => pageReference.Target as System.Windows.Forms.Control
            ?? throw GridCommandContext.Unavailable();
        private object result => resultReference.Target ?? throw GridCommandContext.Unavailable();

        /// <summary>
        /// Handles are checked before being read because reading Control.Handle would create a
        /// missing window. Field throws if either private field is absent or null, which aborts
        /// construction.
        /// </summary>
        internal ResultGridAdapter(
            System.Windows.Forms.Control grid,
            System.Windows.Forms.Control page,
            object result,
            int index)
        {
            if (!grid.IsHandleCreated || !page.IsHandleCreated)
                throw GridCommandContext.Unavailable();
            gridReference = new WeakReference(grid);
            pageReference = new WeakReference(page);
            resultReference = new WeakReference(result);
            storageReference = new WeakReference(Field(result, "m_storage"));
            schemaReference = new WeakReference(Field(result, "m_schemaTable"));
            gridHandle = grid.Handle;
            pageHandle = page.Handle;
            ResultSetIndex = index;
        }

        /// <summary>
        /// Requires an exact full type name under the host editors namespace and then an exact
        /// assembly identity.
        /// </summary>
        internal static bool IsSsmsControl(System.Windows.Forms.Control control, string name)
        {
            if (control == null || control.GetType().FullName != "Microsoft.SqlServer.Management.UI.VSIntegration.Editors." + name)
                return false;
            return IsSupportedAssembly(control.GetType().Assembly.GetName());
        }

        /// <summary>
        /// The token is formatted by BitConverter as uppercase hex pairs joined by dashes; removing
        /// the dashes makes it comparable to the constant. The name comparison ignores case; the
        /// version check uses only the major number.
        /// </summary>
        internal static bool IsSupportedAssembly(AssemblyName assembly)
        {
            return string.Equals(assembly.Name, "SqlEditors", StringComparison.OrdinalIgnoreCase)
                && assembly.Version.Major == 22
                && BitConverter.ToString(assembly.GetPublicKeyToken()).Replace("-", "")
                    == "89845DCD8080CC91";
        }

        /// <summary>
        /// FromChildHandle resolves the handle to its control or nearest managed ancestor, and each
        /// climb is limited to 32 parents. The result set must be the expected class, in grid mode,
        /// with all data stored, and must expose the three methods with the checked signatures. Any
        /// exception is recorded and turned into null, as is the case where no index matches both
        /// grid and result.
        /// </summary>
        internal static ResultGridAdapter FromWindow(IntPtr owner)
        {
            try
            {
                var control = System.Windows.Forms.Control.FromChildHandle(owner);
                for (int i = 0; control != null && !IsSsmsControl(control, "GridResultsGrid") && i < 32; i++)
                    control = control.Parent;
                if (!IsSsmsControl(control, "GridResultsGrid")) return null;
                if (control == null || control.IsDisposed)
                    return null;
                var page = control.Parent;
                for (int i = 0; page != null && !IsSsmsControl(page, "GridResultsTabPage") && i < 32; i++)
                    page = page.Parent;
                if (!IsSsmsControl(page, "GridResultsTabPage")) return null;
                var result = Invoke(page, "GetGridResultSet", control);
                if (result?.GetType().FullName != "Microsoft.SqlServer.Management.QueryExecution.QEResultSet"
                    || !(bool)Get(result, "GridMode") || !(bool)Get(result, "StoredAllData")
                    || result.GetType().GetMethod("GetCellData", new[] { typeof(long), typeof(int) })?.ReturnType != typeof(object)
                    || result.GetType().GetMethod("GetSchemaRow", new[] { typeof(int) })?.ReturnType != typeof(System.Data.DataRow)
                    || result.GetType().GetMethod("GetServerDataTypeName", new[] { typeof(int) })?.ReturnType != typeof(string))
                    return null;
                int count = (int)Get(page, "NumberOfGrids");
                for (int index = 0; index < count; index++)
                {
                    if (ReferenceEquals(Invoke(page, "GetGridControl", index), control)
                        && ReferenceEquals(Invoke(page, "GetResultSet", index), result))
                        return new ResultGridAdapter(control, page, result, index);
                }
            }
            catch (Exception exception)
            {
                DataScriptTrace.RecordHostFailure(exception);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Besides checking that both controls are undisposed and still have their original
        /// handles, the grid must still sit somewhere under the page in the Parent chain.
        /// </summary>
        internal bool IsAlive
        {
            get
            {
                var grid = gridReference.Target as System.Windows.Forms.Control;
                var page = pageReference.Target as System.Windows.Forms.Control;
                if (grid == null || page == null || grid.IsDisposed || page.IsDisposed
                    || !grid.IsHandleCreated || !page.IsHandleCreated
                    || grid.Handle != gridHandle || page.Handle != pageHandle)
                    return false;
                for (var parent = grid.Parent; parent != null; parent = parent.Parent)
                    if (ReferenceEquals(parent, page)) return true;
                return false;
            }
        }

        /// <summary>
        /// Cross-checks every relation established at construction: index still in range, page and
        /// grid agree on the result set, and the result still holds the same storage and schema
        /// with all data stored. Any reflection failure counts as not current.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                try
                {
                    if (!IsAlive)
                        return false;
                    var result = resultReference.Target;
                    var storage = storageReference.Target;
                    var schema = schemaReference.Target;
                    return result != null && storage != null && schema != null
                        && ResultSetIndex < (int)Get(page, "NumberOfGrids")
                        && ReferenceEquals(Invoke(page, "GetGridControl", ResultSetIndex), grid)
                        && ReferenceEquals(Invoke(page, "GetResultSet", ResultSetIndex), result)
                        && ReferenceEquals(Get(grid, "GridStorage"), result)
                        && ReferenceEquals(Invoke(page, "GetGridResultSet", grid), result)
                        && ReferenceEquals(Field(result, "m_storage"), storage)
                        && ReferenceEquals(Field(result, "m_schemaTable"), schema)
                        && (bool)Get(result, "StoredAllData");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        public int ResultSetIndex { get; }
        public long RowCount => Convert.ToInt64(Get(result, "TotalNumberOfRows"));
        public int ColumnCount => (int)Get(grid, "ColumnsNumber");
        /// <summary>
        /// Each selected block's Y and Bottom become the row bounds and X and Right the column
        /// bounds. ToArray takes the snapshot when the property is read.
        /// </summary>
        public IEnumerable<GridRange> Ranges =>
            ((IEnumerable)Get(grid, "SelectedCells")).Cast<object>()
                .Select(range => new GridRange(
                    Convert.ToInt64(Get(range, "Y")), Convert.ToInt64(Get(range, "Bottom")),
                    (int)Get(range, "X"), (int)Get(range, "Right"))).ToArray();
        public int StorageColumn(int uiColumn) =>
            (int)Invoke(grid, "GetStorageColumnIndexByUIIndex", uiColumn);

        /// <summary>
        /// Storage columns are 1-based here while the result-set methods are zero-based, so
        /// storageColumn 1 reads schema row 0. A column is treated as an expression when
        /// IsExpression is absent or DBNull.
        /// </summary>
        public ScriptColumn Column(int storageColumn)
        {
            if (storageColumn < 1 || storageColumn > (int)Get(result, "NumberOfDataColumns"))
                throw new InvalidOperationException(UiText.Get("Grid.UnsupportedColumn"));
            var schema = (System.Data.DataRow)Invoke(result, "GetSchemaRow", storageColumn - 1);
            var name = schema["ColumnName"] as string ?? "";
            var type = (string)Invoke(result, "GetServerDataTypeName", storageColumn - 1);
            bool expression = !schema.Table.Columns.Contains("IsExpression")
                || schema["IsExpression"] == DBNull.Value || (bool)schema["IsExpression"];
            return new ScriptColumn(name, type, false, false, expression,
                SchemaNumber(schema, "ColumnSize"), SchemaNumber(schema, "NumericPrecision"),
                SchemaNumber(schema, "NumericScale"));
        }

        /// <summary>
        /// A schema column that is absent or DBNull yields 0.
        /// </summary>
        private static int SchemaNumber(System.Data.DataRow row, string name) =>
            !row.Table.Columns.Contains(name) || row[name] == DBNull.Value
                ? 0 : Convert.ToInt32(row[name]);

        /// <summary>
        /// The boxed long row and int column match the (long, int) GetCellData signature checked in
        /// FromWindow.
        /// </summary>
        public object Value(long row, int storageColumn) =>
            Invoke(result, "GetCellData", row, storageColumn);

        /// <summary>
        /// Searches public instance properties only. A missing property and a null value both throw
        /// MissingMemberException.
        /// </summary>
        private static object Get(object instance, string name) =>
            instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance)
            ?? throw new MissingMemberException();
        /// <summary>
        /// Searches non-public instance fields; a missing field and a null value both throw.
        /// </summary>
        private static object Field(object instance, string name) =>
            instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance)
            ?? throw new MissingMemberException();
        /// <summary>
        /// Candidates must match name, arity and accept each argument by IsInstanceOfType, so a
        /// null argument never matches. Exactly one candidate is required, and more than one
        /// matching overload throws as well. Only GetGridResultSet is also searched among
        /// non-public methods.
        /// </summary>
        private static object Invoke(object instance, string name, params object[] args)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public;
            if (name == "GetGridResultSet") flags |= BindingFlags.NonPublic;
            var methods = instance.GetType().GetMethods(flags).Where(m =>
                m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => p.ParameterType.IsInstanceOfType(args[i])).All(x => x))
                .ToArray();
            if (methods.Length != 1) throw new MissingMethodException();
            return methods[0].Invoke(instance, args);
        }
    }
}
