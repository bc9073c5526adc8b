using System;
using System.Drawing;

namespace TlacomatEngine
{
    /// Otvorený dokument: počet strán, rozmer strany v 1/100" a vykreslenie strany do bitmapy.
    interface IPages : IDisposable
    {
        int Count { get; }
        /// <summary>
        /// Index counts from zero; size is in hundredths of an inch.
        /// </summary>
        SizeF Size(int index);
        Bitmap Render(int index, int w, int h);
    }
}
