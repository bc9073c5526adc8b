namespace TlacomatEngine
{
    /// Jedna strana ako JPEG: bajty sa do PDF vkladajú bez prekódovania (PdfWriter).
    internal sealed class JpegPage
    {
        public byte[] Data;
        public int Width;
        public int Height;
        public int Components;   // 1 = odtiene sivej, 3 = RGB
        public int Dpi;          // 0 = podľa celého skenu
    }
}
