/*
 * Declares an empty public class with no members or behavior.
 */
namespace ClassLibraryIxrovel
{
    public class PlaceholderClass
    {
    }
}
