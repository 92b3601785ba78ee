/*
 * Marks a class with the argument-free Introduce attribute; its one method loops and returns
 * without any side effect.
 */
using AspectWeaver.Aspects;

namespace TestAspectLib
{
    [Introduce]
    public class ClassToBeIntroducedByCustomAttribute
    {
        public void TestMethod()
        {
            for (int i = 0; i < 3; ++i)
            {
                // True only when i is 2: passes 0 and 1 fall through, so the method returns on the
                // third pass.
                if ((i != 1) && (i == 2))
                    return;
            }
        }
    }
}
