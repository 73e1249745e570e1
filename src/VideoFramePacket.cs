/*
 * Carries one JPEG video frame with its sequence number, full frame size and cursor position.
 */
namespace TorleZa
{
    public class VideoFramePacket
    {
        public long Sequence;
        public int FullWidth;
        public int FullHeight;
        public byte[] JpegBytes;
        public float CursorX;
        public float CursorY;
    }
}
