// Stand-in for the CyriBex.Core bulk tables (BulkTables, BulkTable<T>, BulkTableBounds): rows read through the module's reader from field maps the host loads.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public delegate bool BulkRowReader<T>(Dictionary<string, object> fields, out T row, out string error);

    public readonly struct BulkTableBounds
    {
        public BulkTableBounds(int maxBytes, int maxRows, int maxText, int maxDepth) { MaxBytes = maxBytes; MaxRows = maxRows; MaxText = maxText; MaxDepth = maxDepth; }
        public int MaxBytes { get; }
        public int MaxRows { get; }
        public int MaxText { get; }
        public int MaxDepth { get; }
    }

    public sealed class BulkTable<T> : IDisposable
    {
        private readonly BulkRowReader<T> _read;
        private List<T> _rows = new List<T>();
        internal BulkTable(string module, string name, BulkRowReader<T> read, BulkTableBounds bounds) { Module = module; Name = name; _read = read; Bounds = bounds; }

        public string Module { get; }
        public string Name { get; }
        public BulkTableBounds Bounds { get; }
        public IReadOnlyList<T> Rows => _rows;
        public event Action Changed;

        // Reads every field map; rows the reader refuses are skipped with a warning.
        public void Load(IEnumerable<Dictionary<string, object>> records)
        {
            var rows = new List<T>();
            foreach (Dictionary<string, object> fields in records)
            {
                if (rows.Count >= Bounds.MaxRows) { MwLog.Warn(Module + "/" + Name + ": more than " + Bounds.MaxRows + " rows"); break; }
                if (_read(fields, out T row, out string error)) rows.Add(row);
                else MwLog.Warn(Module + "/" + Name + ": row skipped (" + error + ")");
            }
            _rows = rows;
            Changed?.Invoke();
        }

        public void Dispose() { _rows = new List<T>(); BulkTables.Tables.Remove(Module + "/" + Name); }
    }

    public static class BulkTables
    {
        // The registered tables by "module/name", where the host loads their rows.
        public static readonly Dictionary<string, object> Tables = new Dictionary<string, object>(StringComparer.Ordinal);

        public static BulkTable<T> Register<T>(string module, string name, BulkRowReader<T> read, BulkTableBounds bounds)
        {
            var table = new BulkTable<T>(module, name, read, bounds);
            Tables[module + "/" + name] = table;
            return table;
        }
    }
}
