using BitWaferMap;
using Xunit;

namespace BitWaferMap.Tests
{
    public class MathExTests
    {
        [Theory]
        [InlineData(0.1, 0.15)]
        [InlineData(3.5, 3.5)]
        [InlineData(80.0, 50.0)]
        public void Clamp_Double_KeepsTheValueInRange(double value, double expected)
        {
            Assert.Equal(expected, MathEx.Clamp(value, 0.15, 50.0));
        }

        [Theory]
        [InlineData(-4, 0)]
        [InlineData(7, 7)]
        [InlineData(12, 10)]
        public void Clamp_Generic_KeepsTheValueInRange(int value, int expected)
        {
            Assert.Equal(expected, MathEx.Clamp<int>(value, 0, 10));
        }
    }
}
