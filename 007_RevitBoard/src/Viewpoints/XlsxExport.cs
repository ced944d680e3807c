using System.Collections.Generic;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    ///     One picture inside a worksheet: its compressed bytes (JPEG or PNG) and size.
    /// </summary>
    public sealed class XlsxPicture
    {
        public byte[] Bytes;
        public int Width;
        public int Height;

        public bool Jpeg
        {
            // Only the two leading bytes 0xFF 0xD8 are checked; anything else, including null or
            // arrays of three bytes or fewer, counts as not JPEG.
            get { return Bytes != null && Bytes.Length > 3 && Bytes[0] == 0xFF && Bytes[1] == 0xD8; }
        }
    }

    /// <summary>
    ///     One cell of an exported worksheet: its text plus any pictures pinned to it.
    /// </summary>
    public sealed class XlsxCell
    {
        public string Text;
        /// <summary>
        /// Never null by default; an empty list means the cell has no pinned pictures.
        /// </summary>
        public List<XlsxPicture> Pictures = new List<XlsxPicture>();
        //Background colour of the cell; null = none.
        public string Fill;
    }

    /// <summary>
    ///     One worksheet of an exported workbook: a header row, its rows of cells and
    ///     the column widths and row heights.
    /// </summary>
    public sealed class XlsxSheet
    {
        /// <summary>
        /// Default worksheet name used when none is set.
        /// </summary>
        public string Name = "Sheet1";
        public List<string> Headers = new List<string>();
        //Width of each column.
        public List<double> Widths = new List<double>();
        /// <summary>
        /// Each inner list is one data row below the header row.
        /// </summary>
        public List<List<XlsxCell>> Rows = new List<List<XlsxCell>>();
        //Height of each row.
        public List<double> Heights = new List<double>();
    }
}
