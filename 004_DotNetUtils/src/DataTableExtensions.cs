/*
 * Helpers that reshape DataTables and export them: removing, reordering and adding columns,
 * writing a table to a quoted CSV file, escaping text for LIKE patterns, and appending one table's
 * rows to another. Each works in place on the tables given. Errors on single columns or cells are
 * logged and skipped, so they do not stop the whole operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace DotNetUtils
{
    public static class DataTableExtensions
    {
        public delegate bool MatchColumnName(string name);

        public delegate string ReplaceColumnName(string name, int index);

        public static void RemoveColumns(this DataTable tbl, HashSet<string> columnNames)
        {
            foreach (var name in columnNames)
                try
                {
                    if (tbl.Columns.Contains(name))
                        tbl.Columns.Remove(name);
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn("remove unwanted columns");
                }
        }

        public static void MoveColumnToIndex(this DataTable tbl, string columnName, int index = 0,
            MatchColumnName cb = null)
        {
            if (cb == null)
            {
                if (tbl.Columns.Contains(columnName))
                    tbl.Columns[columnName].SetOrdinal(index);
            }
            else
            {
                // Matching names are collected first, so the columns collection is not reordered
                // while it is being enumerated. Each match is then moved to the same index, which
                // reverses their order: matches A then B at index 0 end up as B, A.
                var arr = new List<string>();
                foreach (DataColumn c in tbl.Columns)
                    if (cb(c.ColumnName))
                        arr.Add(c.ColumnName);

                foreach (var c in arr)
                    tbl.Columns[c].SetOrdinal(index);
            }
        }

        public static void WriteToCsvFile(this DataTable dataTable, string filePath)
        {
            var columnSeparator = ",";
            var stringBuilder = new StringBuilder();

            foreach (DataColumn dataColumn in dataTable.Columns)
                stringBuilder.Append(EscapeCsvItem(dataColumn.ColumnName) + columnSeparator);

            // Turns the trailing separator after the last header into the line break.
            stringBuilder.Replace(
                columnSeparator,
                Environment.NewLine,
                stringBuilder.Length - 1,
                1);

            foreach (DataRow dataRow in dataTable.Rows)
            {
                var dataRowValues = dataRow.ItemArray;

                for (var i = 0; i < dataRowValues.Length; i++)
                {
                    var dataRowValue = dataRowValues[i];

                    // A null cell becomes an empty, unquoted field.
                    if (dataRowValue is DBNull)
                    {
                        stringBuilder.Append(columnSeparator);
                        continue;
                    }

                    var value = EscapeCsvItem(dataRowValue);
                    stringBuilder.Append(value + columnSeparator);
                }

                // Shortening Length by one drops the trailing separator; the Remove call itself
                // removes zero characters.
                stringBuilder.Remove(--stringBuilder.Length, 0);
                stringBuilder.Append(Environment.NewLine);
            }

            File.WriteAllText(filePath, stringBuilder.ToString());
        }

        /// <summary>
        /// Doubles embedded quotes and wraps the text in quotes, e.g. a"b becomes "a""b".
        /// </summary>
        private static string EscapeCsvItem(object item)
        {
            var strItem = item.ToString();
            strItem = strItem.Replace("\"", "\"\"");
            return "\"" + strItem + "\"";
        }

        public static void AddColumnIfNotExists(this DataTable dataTable, string name, Type type,
            bool allowDbNull = true)
        {
            // The name indexer returns null when no such column exists, so an existing column
            // keeps its type and null setting.
            if (dataTable.Columns[name] == null)
                dataTable.Columns.Add(name, type).AllowDBNull = allowDbNull;
        }

        public static string EscapeLikeValue(string value)
        {
            // Wraps ], [, % and * in brackets and doubles single quotes, e.g. 5%'s becomes
            // 5[%]''s.
            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case ']':
                    case '[':
                    case '%':
                    case '*':
                        sb.Append("[").Append(c).Append("]");
                        break;
                    case '\'':
                        sb.Append("''");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        public static void AppendData(this DataTable t1, DataTable t2)
        {
            // Missing columns are added first with the source type and null setting, so every
            // source cell has a target column of the same name.
            foreach (DataColumn c in t2.Columns)
                if (!t1.Columns.Contains(c.ColumnName))
                    t1.Columns.Add(c.ColumnName, c.DataType).AllowDBNull = c.AllowDBNull;
            foreach (DataRow item in t2.Rows)
            {
                var memberRow = t1.NewRow();
                try
                {
                    for (var i = 0; i <= t2.Columns.Count - 1; i++)
                        try
                        {
                            var columnName = item.Table.Columns[i].ColumnName;
                            // Cells are matched by column name, not position. Columns that exist
                            // only in the target keep their defaults, and a failing cell is logged
                            // while the row is still added.
                            memberRow[columnName] = item[i];
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionWarn("inner loop -> Failed to add row to merged table.");
                        }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("Failed to add row to merged table.");
                }

                t1.Rows.Add(memberRow);
            }
        }
    }
}
