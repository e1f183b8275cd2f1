using System;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Shared 2D-array conversions for the agent endpoints that hand Excel-COM <c>Range.Value2</c>
    /// results to a C# caller: <c>object[,]</c>↔jagged-<c>object[][]</c> bridges.
    /// </summary>
    internal static class AgentGridConvert
    {
        /// <summary>
        /// Excel COM <c>Range.Value2</c> hands a single-cell range back as a bare scalar, not a
        /// 1×1 <c>object[,]</c> — wrap it so every caller can index it with <c>grid[r, c]</c>.
        /// </summary>
        public static object[,] AsGrid(object raw)
        {
            if (raw is object[,] grid)
            {
                return grid;
            }

            // Lower bounds of 1 match the 1-based arrays COM returns, so callers index both shapes
            // the same way.
            var wrapped = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
            // An empty cell yields null, which ends up as a 1×1 grid holding null, never as an
            // empty grid.
            wrapped[1, 1] = raw;
            return wrapped;
        }

        /// <summary>Converts a 1-based <c>object[,]</c> grid to the jagged, 0-based <c>object[rows][columns]</c> form.</summary>
        public static object[][] ToJagged(object[,] grid)
        {
            if (grid == null)
            {
                return null;
            }

            // GetLength ignores lower bounds, so a grid whose bounds are not 1 would be read at
            // the wrong offset.
            int rows = grid.GetLength(0);
            int columns = grid.GetLength(1);
            var jagged = new object[rows][];
            for (int r = 0; r < rows; r++)
            {
                jagged[r] = new object[columns];
                for (int c = 0; c < columns; c++)
                {
                    // The offset of one assumes COM's 1-based bounds; for example, grid[1,1]
                    // becomes jagged[0][0].
                    jagged[r][c] = grid[r + 1, c + 1];
                }
            }

            return jagged;
        }
    }
}
