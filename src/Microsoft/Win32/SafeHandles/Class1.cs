/*
 * Declares an empty internal class with no members or behavior.
 */
namespace Microsoft.Win32.SafeHandles
{
    class Class1
    {
    }
}
