using System;
using System.Threading;

namespace Org.BouncyCastle.Crypto.Prng
{
    /**
     * A thread based seed generator - one source of randomness.
     */

    public class ThreadedSeedGenerator 
    {
        /// <summary>
        /// Each call uses a new SeedGenerator, so calls share no counter state.
        /// </summary>
        public byte[] GenerateSeed(
            int	 numBytes,
            bool fast) 
        {
            return new SeedGenerator().GenerateSeed(numBytes, fast);
        }
    
        /// <summary>
        /// Gathers randomness by sampling a counter that a pool thread increments in a busy loop,
        /// timed against this thread's sleeps.
        /// </summary>
        private class SeedGenerator
        {
            private volatile int counter = 0;
            private volatile bool stop = false;

            private void Run(object ignored) 
            {
                while (!stop)
                {
                    counter++;
                }
            }

            public byte[] GenerateSeed(
                int	 numBytes,
                bool fast)
            {
                counter = 0;
                stop = false;
                byte[] result = new byte[numBytes];
                int last = 0;
                // Fast mode takes one full counter sample per byte. Otherwise it takes the low bit
                // of eight samples per byte, e.g. 4 bytes need 32 samples.
                int end = fast ? numBytes : numBytes * 8;

                ThreadPool.QueueUserWorkItem(new WaitCallback(Run));

                for (int i = 0; i < end; i ++)
                {
                    // Wait until the counter has moved, so no two samples repeat.
                    while (counter == last) 
                    {
                        try
                        {
                            Thread.Sleep(1);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                    last = counter;
                    if (fast) 
                    {
                        result[i] = (byte)last;
                    } 
                    else 
                    {
                        int	 b = i / 8;
                        // Shifts one new bit into byte i/8; after 8 samples the byte holds all of
                        // them.
                        result[b] = (byte) ((result[b] << 1) | (last & 1));
                    }
                }

                // Stops the counting thread; without this, the pool thread would spin forever.
                stop = true;
                return result;
            }
        }
    }
}
