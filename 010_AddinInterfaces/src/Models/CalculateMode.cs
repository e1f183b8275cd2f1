/*
 * Holds a calculation mode flag; Default returns one set to manual.
 */
namespace AddinInterfaces.Models
{
    public class CalculateMode
    {
        public static CalculateMode Default()
        {
            return new CalculateMode {CalculateModeFlag = CalculateModeFlag.manual};
        }

        public CalculateModeFlag CalculateModeFlag { get; set; }
    }
}
