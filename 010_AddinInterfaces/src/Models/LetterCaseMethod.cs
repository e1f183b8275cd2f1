/*
 * Names the letter-case methods, from none through to proper case.
 */
namespace AddinInterfaces.Models
{
    public enum LetterCaseMethod
    {
        none,
        lowercase,
        uppercase,
        capitalize,
        proper
    }
}
