/*
 * Three scope values, with Unknown first and so the zero default.
 */
namespace JalveRen.Constants
{
    public enum Scope
    {
        Unknown,
        Use,
        Agency,
    }
}
