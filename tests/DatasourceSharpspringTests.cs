using PelsaRio;
using System;
using Xunit;

namespace PelsaRio.Tests
{
    public class TDatasourceSharpspringTests
    {
        [Fact]
        public void ImportRefusesEmptySettings()
        {
            ArgumentException ex = Assert.Throws<ArgumentException>(() => new TDatasourceSharpspring().Import("", 1000));
            Assert.Equal("Invalid Sharpspring settings.", ex.Message);
        }
    }
}
