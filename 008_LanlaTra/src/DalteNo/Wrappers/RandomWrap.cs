using System;

namespace DalteNo.Wrappers
{
    public class RandomWrap : IRandomWrap
    {
        private readonly Random _random = new Random();

        public int Next()
        {
            lock (_random)
            {
                return _random.Next();
            }
        }

        public int Next(int maxValue)
        {
            lock (_random)
            {
                return _random.Next(maxValue);
            }
        }

        public int Next(int minValue, int maxValue)
        {
            lock (_random)
            {
                return _random.Next(minValue, maxValue);
            }
        }
    }
}
