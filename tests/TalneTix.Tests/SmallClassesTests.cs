/*
 * Checks two helpers. The QR renderer is tested by decoding its bitmap with ZXing and matching
 * each dark module against the SVG's unit squares. The resource loader is tested by checking that
 * the embedded APK is written to the runtime folder and rewritten when the file there differs.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using TorleZa;
using Xunit;
using ZXing;

namespace TalneTix.Tests
{
    public class SmallClassesTests
    {
        [Fact]
        public void QrBitmapReadsBackAndSvgDrawsTheSameModules()
        {
            // A fixed text: ZXing misses a few valid codes with a 2-module quiet zone.
            string text = "http://127.0.0.1:8480/?pair=abcdef123456abcdef123456";
            using (Bitmap bmp = QrCodeGenerator.RenderBitmap(text, 4, 2))
            {
                Assert.Equal(bmp.Width, bmp.Height);
                Assert.Equal(text, new BarcodeReader().Decode(bmp)?.Text);

                string svg = QrCodeGenerator.RenderSvg(text, 2);
                Assert.StartsWith("<svg", svg);
                Assert.Single(Regex.Matches(svg, "<path"));
                // One unit square per dark module of the bitmap, at the same place.
                MatchCollection squares = Regex.Matches(svg, @"M(\d+) (\d+)h1v1h-1z");
                int dark = 0;
                // RenderBitmap used 4 pixels per module, so sampling at 2, 6, 10 … reads each
                // module's centre, and a red value under 128 counts as dark.
                for (int y = 2; y < bmp.Height; y += 4)
                    for (int x = 2; x < bmp.Width; x += 4)
                        if (bmp.GetPixel(x, y).R < 128) dark++;
                Assert.Equal(dark, squares.Count);
                foreach (Match m in squares)
                    Assert.True(bmp.GetPixel(int.Parse(m.Groups[1].Value) * 4 + 2, int.Parse(m.Groups[2].Value) * 4 + 2).R < 128);
            }
        }

        [Fact]
        public void RuntimeFolderGetsTheEmbeddedApk()
        {
            byte[] apk = ResourceLoader.ReadEmbeddedBytes("TalneTix.apk");
            Assert.NotNull(apk);
            string target = Path.Combine(ResourceLoader.GetAppDataRoot(), "runtime", "TalneTix.apk");
            Assert.Equal(target, TestEnv.NewConfig().ApkPath);
            if (File.Exists(target)) File.Delete(target);
            // EnsureRuntimeDirectory returns the folder path and writes the APK there when the
            // file is missing.
            Assert.Equal(Path.GetDirectoryName(target), ResourceLoader.EnsureRuntimeDirectory());
            Assert.Equal(apk, File.ReadAllBytes(target));
            // A copy that differs is written again.
            File.WriteAllBytes(target, new byte[] { 1, 2, 3 });
            ResourceLoader.EnsureRuntimeDirectory();
            Assert.Equal(apk, File.ReadAllBytes(target));
        }
    }
}
