/*
 * Local COM-equivalent copy of the Office document-property type enum; TypeIdentifier lets it
 * unify with the interop type of the same identity.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoDocProperties")]
    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeBoolean = 2,
        msoPropertyTypeDate = 3,
        msoPropertyTypeString = 4,
        msoPropertyTypeFloat = 5,
    }
}
