/*
 * Builds a tree of pivot header values: each node holds one value, its cell address and indices,
 * its axis and its children in UniqueValues, with ParentNode linking back up. DoSort orders every
 * level by the sorting and data type of that level's axis. The step and last-child helpers walk
 * down the first or last branch, and the path methods walk up through ancestors to join their
 * addresses into one key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotNetUtils;
using System;
using Talvezo.DotNet.WinUtils;

namespace AddinInterfaces.Models
{
	/// <summary>
	/// This class is used for pivot search and build
	/// </summary>
	public class ValueNode
	{
		public ValueNode()
		{
		}

		public ValueNode ParentNode { get; set; }
		public List<ValueNode> UniqueValues { get; set; } = new List<ValueNode>();
		public bool Leaf { get; set; }
		public string Value { get; set; }
		public string DisplayValue { get; set; }
		public string Address { get; set; }
		public int RowIndex { get; set; }
		public int ColIndex { get; set; }

		public int Level { get; set; }
		public string Key { get; set; }

		public void DoSort()
		{
			if (UniqueValues.Count > 0)
			{
				// The comparer is built from the first child's axis and applied to all siblings;
				// without that axis this level keeps its order, but the recursion below still
				// runs.
				if (UniqueValues[0].Axis != null)
				{
					UniqueValues.Sort(new NodeValueSort(UniqueValues[0].Axis.Sorting, UniqueValues[0].Axis.DataType));
				}

				foreach (var nodeHashItem in UniqueValues)
				{
					nodeHashItem.DoSort();
				}
			}
		}
		public Axis Axis { get; set; }

		/// <summary>
		/// How many steps bellow current node index
		/// </summary>
		/// <returns>since non-leaf nodes have empty headers - we need to return additional steps down</returns>
		public int GetNodesStepCount()
		{
		    // On the root, counts nodes down the first-child chain and subtracts the root's child
		    // count; a root with 2 children, each having leaf children, gives 3 - 2 = 1. Any other
		    // node returns 1.
		    if (ParentNode == null)
		        return GetNodesStepCount(this) - UniqueValues.Count;
		    return 1;
		}

		public ValueNode GetLastChildUniqueValue()
		{
			return GetLastChildUniqueValue(this);
		}

		public string GetFullPathConcatenateKeysForRowTable(int row)
		{
			var sb = new StringBuilder(20);
			var parentNode = ParentNode;
			// Stops at the first ancestor with a blank Address or when none is left; each ancestor
			// is prepended as its column name plus the given row and a comma.
			while (parentNode != null && !string.IsNullOrWhiteSpace(parentNode.Address))
			{
				sb = sb.Insert(0, $"{ExcelUtils.GetExcelColumnName(parentNode.ColIndex)}{row},");
				parentNode = parentNode.ParentNode;
			}
			var thisNodeAddress = $"{ExcelUtils.GetExcelColumnName(ColIndex)}{row}";
			sb.Append(thisNodeAddress);
			return sb.ToString();
		}
		public string GetFullPathConcatenateKeys(bool includeAxisNames, string sep)
		{
			var sb = new StringBuilder(64);
			var parentNode = ParentNode;
			while (parentNode != null && !string.IsNullOrWhiteSpace(parentNode.Address))
			{
				if (includeAxisNames)
				{
					sb = sb.Insert(0, $"\"{parentNode.Axis.Name}\"{sep}{parentNode.Address}{sep}");
				}
				else
				{
					sb = sb.Insert(0, parentNode.Address + sep);
				}
				parentNode = parentNode.ParentNode;
			}
			// The own Address must contain '$': a row node drops its last one ("$A$5" becomes
			// "$A5"), a column node its first ("A$5"); on any other axis type nothing is appended.
			if (Axis.AxisType == AxisType.row)
			{
				if (includeAxisNames)
				{
					sb.AppendTwo($"\"{Axis.Name}\"{sep}", Address.Remove(Address.LastIndexOf('$'), 1));
				}
				else
				{
					sb.Append(Address.Remove(Address.LastIndexOf('$'), 1));
				}
			}
			else if (Axis.AxisType == AxisType.col)
			{
				if (includeAxisNames)
				{
					sb.AppendTwo($"\"{Axis.Name}\"{sep}", Address.Remove(Address.IndexOf('$'), 1));
				}
				else
				{
					sb.Append(Address.Remove(Address.IndexOf('$'), 1));
				}
			}
			return sb.ToString();
		}

		private int GetNodesStepCount(ValueNode node)
		{
			if (node.UniqueValues.Count <= 0)
				return 1;

			return 1 + GetNodesStepCount(node.UniqueValues[0]);
		}

		private ValueNode GetLastChildUniqueValue(ValueNode val)
		{
			var lastChild = val.UniqueValues.LastOrDefault();
			if (lastChild == null)
			{
				return val;
			}
			return GetLastChildUniqueValue(lastChild);
		}
	}

	public class ValueNodes : List<ValueNode>
	{
		public int LeafRecordsCount { get; set; }
	}
}
