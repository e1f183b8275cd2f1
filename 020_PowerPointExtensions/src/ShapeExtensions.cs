/*
 * Shape and selection helpers that turn PowerPoint exceptions into logged messages or a false
 * result instead of letting them propagate.
 */
using DotNetUtils;


using Microsoft.Office.Core;

using Microsoft.Office.Interop.PowerPoint;

using PowerPointExtensions.Common;



using System;







namespace PowerPointExtensions

{
    public static class ShapeExtensions

    {

        public static void TryDelete(this Shape sh)

        {

            try

            {

                // A null shape is a no-op, and a failed Delete is logged as an error and not
                // rethrown.
                if (sh == null)

                    return;

                sh.Delete();

            }

            catch (Exception e)

            {

                e.LogExceptionError(nameof(TryDelete));

            }

        }



        public static bool HasSelection(this Selection shape)

        {

            try

            {

                // False for a null selection, a null or empty ShapeRange, or any exception while
                // reading them.
                return !(shape?.ShapeRange == null || shape.ShapeRange.Count == 0);

            }

            catch

            {

                return false;

            }

        }



        public static bool HasChart(this Shape shape)

        {

            try

            {

                // An exception while reading Chart or ChartData is logged and yields false.
                return shape.Chart.ChartData != null;

            }

            catch (Exception ex)

            {

                ex.LogExceptionWarn(nameof(HasChart));

            }



            return false;

        }

    }

}
