/*
 * Declares an empty class and a class whose method runs a three-pass loop that skips its second
 * pass and returns on its third.
 */
namespace TestAspectLib
{
    public class ClassToBeIntroduced
    {
    }

    public class ClassToBeIntroducedByCustomAttribute
    {
        public void TestMethod()
        {
            for (int i = 0; i < 3;i ++)
            {
                if(i == 1)
                {
                    continue;
                }

                if(i == 2)
                {
                    return;
                }

                // Reached only on the first pass, when i is 0.
                int j = 9;
            }
        }
    }
}
