/*
 * Adds in-place helpers for DataTable. They remove and reorder columns, write rows to a CSV file,
 * add missing columns, escape text for LIKE filters, and append one table's rows to another.
 * Failures during column removal and row merging are logged as warnings and skipped. Failures
 * while writing the CSV are logged and rethrown.
 */
using DotNetUtils;
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Talvezo.DotNet.WinUtils
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// Tells MoveColumnToIndex which columns to move when it is given a predicate rather than a
        /// single name.
        /// </summary>
        public delegate bool MatchColumnName(string name);
        public delegate string ReplaceColumnName(string name, int index);

        public static void RemoveColumns(this DataTable tbl, HashSet<string> columnNames)
        {
            // Names that are not in the table are skipped. If a column cannot be removed, the
            // exception is logged and the loop moves on to the next name.
            foreach (string name in columnNames)
            {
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
        }

        public static void MoveColumnToIndex(this DataTable tbl, string columnName, int index = 0, MatchColumnName cb = null)
        {
            if (cb == null)
            {
                if (!tbl.Columns.Contains(columnName))
                    return;

                // SetOrdinal shifts the other columns along, and an index outside the column range
                // throws.
                tbl.Columns[columnName].SetOrdinal(index);
            }
            else
            {
                // The names are collected first because changing ordinals while enumerating
                // Columns would reorder the collection in the middle of the loop.
                List<string> targetColumnsToMove = new List<string>();
                foreach (DataColumn c in tbl.Columns)
                {
                    if (cb(c.ColumnName) == true)
                    {
                        targetColumnsToMove.Add(c.ColumnName);
                    }
                }

                // Each match is moved to the same index in turn, so the matches end up in reverse
                // order. For example, columns A,B,C with matches B and C at index 0 become B,A,C
                // and then C,B,A.
                foreach (string target in targetColumnsToMove)
                {
                    tbl.Columns[target].SetOrdinal(index);
                }
            }
        }

        public static void WriteToCsvFile(this DataTable dataTable, string filePath)
        {
            const string separator = ",";

            try
            {
                // Any existing file is overwritten, and the text is written as UTF-8.
                using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8, 4096))
                {
                    StringBuilder builder = new StringBuilder(1024);

                    foreach (DataColumn column in dataTable.Columns)
                    {
                        builder.Append(EscapeCsvItem(column.ColumnName) + separator);
                    }

                    // The decrement itself drops the trailing comma, and Remove with length 0
                    // changes nothing. With no columns the builder is empty, so the decrement
                    // throws.
                    builder.Remove(--builder.Length, 0);
                    writer.WriteLine(builder);
                    builder.Clear();

                    foreach (DataRow row in dataTable.Rows)
                    {
                        builder.Clear();

                        foreach (object item in row.ItemArray)
                        {
                            // DBNull becomes an empty unquoted field, whereas an empty string is
                            // written as "".
                            if (item is DBNull)
                                builder.Append(separator);
                            else
                            {
                                // Values go through ToString, so numbers and dates follow the
                                // current culture.
                                var itemValue = EscapeCsvItem(item);
                                builder.Append(itemValue + separator);
                            }
                        }

                        builder.Remove(--builder.Length, 0);
                        writer.WriteLine(builder);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(WriteToCsvFile));
                // The file may already be partly written when the exception is rethrown.
                throw;
            }
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so commas and line breaks inside a
        /// value stay in one field. For example, He said "hi" becomes "He said ""hi""".
        /// </summary>
        private static string EscapeCsvItem(object item)
        {
            var itemValue = item.ToString();
            itemValue = itemValue.Replace("\"", "\"\"");
            return $"\"{itemValue}\"";
        }

        public static void AddColumnIfNotExists(this DataTable dataTable, string name, Type type, bool allowDbNull = true)
        {
            // An existing column is left unchanged, even when its type or AllowDBNull setting
            // differs.
            if (dataTable.Columns[name] == null)
                dataTable.Columns.Add(name, type).AllowDBNull = allowDbNull;
        }

        /// <summary>
        /// Wraps the LIKE wildcards * and %, and the brackets, in [], and doubles single quotes.
        /// For example, 50%a'b becomes 50[%]a''b. The caller still adds the enclosing quotes and
        /// any wildcards of its own.
        /// </summary>
        public static string EscapeLikeValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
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
            // Columns that exist only in t2 are added with t2's type and null setting. Shared
            // columns keep t1's type.
            foreach(DataColumn k in t2.Columns)
            {
                if(!t1.Columns.Contains(k.ColumnName))
                {
                    t1.Columns.Add(k.ColumnName, k.DataType).AllowDBNull = k.AllowDBNull;
                }
            }

            foreach(DataRow r in t2.Rows)
            {
                DataRow newRow = t1.NewRow();
                try
                {
                    int i = 0;
                    // Values are copied by column name. A value that fails, for example through a
                    // type conversion, is logged and left at its default, and the row is still
                    // added.
                    while (i <= t2.Columns.Count - 1)
                    {
                        try
                        {
                            string key = r.Table.Columns[i].ColumnName;
                            newRow[key] = r[i];
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionWarn("inner loop -> Failed to add row to merged table.");
                        }
                        i++;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("Failed to add row to merged table.");
                }

                // A constraint violation here is not caught, so the rows added before it remain in
                // t1.
                t1.Rows.Add(newRow);
            }
        }
    }
}
