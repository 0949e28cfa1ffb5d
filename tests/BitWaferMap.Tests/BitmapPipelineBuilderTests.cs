using System.Collections.Generic;
using BitWaferMap;
using Xunit;

namespace BitWaferMap.Tests
{
    public class BitmapPipelineBuilderTests
    {
        [Fact]
        public void Binarization_Gray8_CountsLevelsAndLeavesPaddingAlone()
        {
            // 3 x 2 pixels, stride 4: the last byte of each row is padding.
            byte[] buffer = { 10, 50, 200, 77, 50, 250, 100, 88 };
            var pipeline = new BitmapPipelineBuilder().AddBinarization(50, 200);

            pipeline.ExecutePreBuffer(buffer, 3, 2, 4, 1);

            Assert.Equal(new byte[] { 0, 255, 255, 77, 255, 0, 255, 88 }, buffer);
            Assert.True(pipeline.BinarizationEnabled);
            Assert.Equal(256, pipeline.HistogramBins.Length);
            Assert.Equal(1, pipeline.HistogramBins[10]);
            Assert.Equal(2, pipeline.HistogramBins[50]);
            Assert.Equal(1, pipeline.HistogramBins[100]);
            Assert.Equal(1, pipeline.HistogramBins[200]);
            Assert.Equal(1, pipeline.HistogramBins[250]);
            Assert.Equal(0, pipeline.HistogramBins[77]);
            Assert.Equal(0, pipeline.HistogramBins[88]);
        }

        [Fact]
        public void Binarization_Rgb24_UsesTheMeanOfThreeBytesAndSetsAllThree()
        {
            // Grey levels 20 and 100; only the second lies within 50 to 150.
            byte[] buffer = { 10, 20, 30, 200, 100, 0 };
            var pipeline = new BitmapPipelineBuilder().AddBinarization(50, 150);

            pipeline.ExecutePreBuffer(buffer, 2, 1, 6, 3);

            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255 }, buffer);
            Assert.Equal(1, pipeline.HistogramBins[20]);
            Assert.Equal(1, pipeline.HistogramBins[100]);
        }

        [Fact]
        public void ExecutePreBuffer_RunsStepsInTheOrderAdded()
        {
            var seen = new List<string>();
            byte[] buffer = { 120 };
            var pipeline = new BitmapPipelineBuilder()
                .AddPreBuffer((b, w, h, s, bpp) => seen.Add("first " + b[0]))
                .AddBinarization(100, 255)
                .AddPreBuffer((b, w, h, s, bpp) => seen.Add("last " + b[0]));

            pipeline.ExecutePreBuffer(buffer, 1, 1, 1, 1);

            Assert.Equal(new[] { "first 120", "last 255" }, seen);
        }
    }
}
