using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using QRCoder;

namespace TorleZa
{
    /// <summary>
    /// Offline QR codes for the pairing link: QRCoder encodes the text, and the modules are drawn
    /// here as a bitmap or as SVG.
    /// </summary>
    public static class QrCodeGenerator
    {
        /// <summary>QRCoder's matrix carries a 4-module quiet zone of its own, which is cut off.</summary>
        private const int LibraryQuietZone = 4;

        private static List<BitArray> Encode(string text)
        {
            using (QRCodeGenerator gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            {
                List<BitArray> rows = new List<BitArray>();
                int size = data.ModuleMatrix.Count - 2 * LibraryQuietZone;
                for (int y = 0; y < size; y++)
                {
                    BitArray row = new BitArray(size);
                    for (int x = 0; x < size; x++) row[x] = data.ModuleMatrix[y + LibraryQuietZone][x + LibraryQuietZone];
                    rows.Add(row);
                }
                return rows;
            }
        }

        public static Bitmap RenderBitmap(string text, int pixelsPerModule, int quietZoneModules)
        {
            List<BitArray> m = Encode(text);
            int side = (m.Count + 2 * quietZoneModules) * pixelsPerModule;
            Bitmap bmp = new Bitmap(side, side);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < m.Count; y++)
                    for (int x = 0; x < m.Count; x++)
                        if (m[y][x]) g.FillRectangle(Brushes.Black, (x + quietZoneModules) * pixelsPerModule, (y + quietZoneModules) * pixelsPerModule, pixelsPerModule, pixelsPerModule);
            }
            return bmp;
        }

        public static string RenderSvg(string text, int quietZoneModules)
        {
            List<BitArray> m = Encode(text);
            int side = m.Count + 2 * quietZoneModules;
            StringBuilder d = new StringBuilder();
            for (int y = 0; y < m.Count; y++)
                for (int x = 0; x < m.Count; x++)
                    if (m[y][x]) d.Append('M').Append(x + quietZoneModules).Append(' ').Append(y + quietZoneModules).Append("h1v1h-1z");
            return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + side + " " + side + "\" shape-rendering=\"crispEdges\">" +
                   "<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/><path fill=\"#000\" d=\"" + d + "\"/></svg>";
        }
    }
}
