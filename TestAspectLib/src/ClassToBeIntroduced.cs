/*
 * Declares an empty public class with no members or behaviour.
 */
namespace TestAspectLib
{
    public class ClassToBeIntroduced { }
}
