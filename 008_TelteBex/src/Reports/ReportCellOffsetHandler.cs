/*
 * Converts between an Excel cell's absolute row and column and its offset from the first cell of a
 * report range, in both directions. Both methods use the cell that FirstCell returns as the
 * anchor, and they return null when an input or that anchor is missing.
 */
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;

namespace TelteBex.Reports
{
	public class ReportCellOffsetHandler : IReportCellOffsetHandler<Range, Range>
	{
		public ReportOffsetAddressModel GetOffsetAddressModel(Range range, Range cell)
		{
			if (range == null || cell == null)
			{
				return null;
			}


			Range firstCell = range.FirstCell();

			if (firstCell == null)
			{
				return null;
			}

			int firstCellRow = firstCell.Row;
			int firstCellColumn = firstCell.Column;

			int cellRow = cell.Row;
			int cellColumn = cell.Column;

			// For example, an anchor at row 3, column 2 and a cell at row 5, column 4 give offsets
			// of 2 and 2. Cells above or to the left of the anchor give negative offsets.
			return new ReportOffsetAddressModel()
			{
				RowOffset = cellRow - firstCellRow,
				ColumnOffset = cellColumn - firstCellColumn
			};
		}

		public Range GetCellFromOffsetAddressModel(ReportOffsetAddressModel addressModel, Range range)
		{
			if (range == null || addressModel == null)
			{
				return null;
			}


			Range firstCell = range.FirstCell();

			if (firstCell == null)
			{
				return null;
			}

			int firstCellRow = firstCell.Row;
			int firstCellColumn = firstCell.Column;

			int cellRow = firstCellRow + addressModel.RowOffset;
			int cellColumn = firstCellColumn + addressModel.ColumnOffset;

			// Indexing the worksheet instead of range lets the result fall outside range.
			return range.Worksheet.Cells[cellRow, cellColumn];
		}
	}
}
