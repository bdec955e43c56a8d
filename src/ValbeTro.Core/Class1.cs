/*
 * Declares an empty public class that has no members and no behavior.
 */
namespace ValbeTro.Core;

public class Class1
{
}
