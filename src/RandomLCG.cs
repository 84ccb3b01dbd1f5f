/*
 * Produces pseudo-random integers from a linear congruential sequence modulo 2^30, where each Next
 * call advances the shared state X through genRand and mult.
 */
using System;

namespace eWindykator.Dao
{
    public class RandomLCG
    {
        long M;
        long A;
        long C;
        long X;
        /// <summary>
        /// Shift-and-add over a's 64 bits: each set bit adds the current doubled x, so sums stay
        /// below 2^31 while x &lt; m.
        /// </summary>
        private long mult(long a, long x, long m) // funkcja mnozaca a*x modulo m
        {
            long h = 0;
            long i = 0;
            long j = 0;

            j = 0; i = 1; h = 1;

            while (i <= 64)
            {
                if ((a & h) != 0) j = (j + x) % m;
                x = (x + x) % m; h += h; i++;
            }

            return j;
        }


        private long genRand()
        {
            X = (mult(A, X, M) + C) % M; return X;
        }


        public RandomLCG(long seed)
        {
            M = (long)Math.Pow(2, 30);

            A = 1103515245;
            C = 12345;
            X = ((seed % M) + M) % M; // ujemne ziarno sprowadzone do [0, M)
        }

        public int Next(long min, long max)
        {
            // For example, Next(1, 6) maps X % 6 onto 1..6.
            return (int)(min + (this.genRand() % (max - min + 1)));
        }
    }
}
