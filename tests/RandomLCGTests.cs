/*
 * Checks that the seeded generator repeats the same sequence for the same seed, and that Next
 * keeps every value inside its inclusive bounds for positive and negative seeds alike.
 */
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class RandomLCGTests
    {
        [Fact]
        public void X1_OneSeedGivesOneSequence()
        {
            RandomLCG a = new RandomLCG(2026);
            RandomLCG b = new RandomLCG(2026);
            for (int i = 0; i < 50; i++)
                Assert.Equal(a.Next(0, 1000), b.Next(0, 1000));

            // X1 = (1103515245 * 1 + 12345) mod 2^30
            Assert.Equal(29785766, new RandomLCG(1).Next(0, (1L << 30) - 1));
        }

        [Fact]
        public void X1_ValuesStayWithinMinAndMax()
        {
            RandomLCG r = new RandomLCG(7);
            for (int i = 0; i < 1000; i++)
            {
                int v = r.Next(-5, 5);
                Assert.InRange(v, -5, 5);
            }

            r = new RandomLCG(-7);
            for (int i = 0; i < 1000; i++)
                Assert.InRange(r.Next(-5, 5), -5, 5);
        }
    }
}
