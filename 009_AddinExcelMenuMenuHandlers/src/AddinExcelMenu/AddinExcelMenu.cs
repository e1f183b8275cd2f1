/*
 * Provides a static Load entry point whose body does nothing.
 */
using AddinInterfaces.Interfaces;


namespace AddinExcelMenu
{
    public static class AddinExcelMenu
    {


        public static void Load()
        {

        }


    }
}
