using AllaRo.api;
using Xunit;

namespace Tests
{
    public class ClipTests
    {
        [Fact]
        public void ClipKeepsCopiesOfBoxAndMatrices()
        {
            var clip = new Clip(false);
            double[] box = new double[15];
            double[] matrix = new double[16];
            for (int i = 0; i < 16; i++)
            {
                matrix[i] = i + 1;
                if (i < 15) box[i] = -i;
            }
            clip.setClipBox(box);
            clip.setViewMatrix(matrix);
            clip.setProjectionMatrix(matrix);
            box[0] = 100;
            matrix[0] = 100;

            Assert.Equal(0, clip.getClipBox()[0]);
            Assert.Equal(-14, clip.getClipBox()[14]);
            Assert.Equal(1, clip.getViewMatrix()[0]);
            Assert.Equal(16, clip.getViewMatrix()[15]);
            Assert.Equal(1, clip.getProjectionMatrix()[0]);
        }
    }
}
