/*
 * Plain data holder pairing a sheet and cell with a value and formula.
 */
namespace ExcelExtensions
{
    public class ExcelCellReference
    {
        public string Sheet { get; set; }
        public string Cell { get; set; }
        public object Value { get; set; }
        public string Formula { get; set; }

        public ExcelCellReference()
        {
        }
    }
}
