/*
 * Builds a FITS image in a MemoryStream: header cards go out as 80-character text through a
 * StreamWriter, then pixels as big-endian 16-bit integers through a BinaryWriter on the same
 * stream. Each array overload writes the required keywords, the caller's headers, END and blank
 * cards, flushes the text, then appends the pixels padded to whole 2880-byte blocks. headerCount
 * is shared across calls, so one instance serves one image.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace INDI
{
  class FITS {

    private StreamWriter stream;
    private MemoryStream buffer;

    /// <summary>
    /// Cards written so far; the padding loops bring it to a multiple of 36, which is 2880 bytes.
    /// </summary>
    private int headerCount = 0;

    public FITS() {
      stream = new StreamWriter(buffer = new MemoryStream());
      headerCount = 0;
    }

    public MemoryStream GetBuffer() {
      return buffer;
    }

    /// <summary>
    /// The keyword is padded to 8 columns, then come "= ", the value, " / " and the comment. A
    /// quoted string under 20 characters fills 20 columns left-aligned (8+2+20+3+47 = 80), a longer
    /// one shares 70 columns with its comment, and other values are right-aligned in 20 columns. A
    /// null value writes no "= ", as END and blank cards need.
    /// </summary>
    public void Write(string name, string value, string comment) {
      if (value == null && comment == null) {
        stream.Write("{0,-80}", name);
      } else if (value == null && comment != null) {
        stream.Write("{0,-8}{1, -72}", name, comment);
      } else if (value.StartsWith("'")) {
        if (value.Length < 20) {
          stream.Write("{0,-8}= {1, -20} / {2, -47}", name, value, comment);
        } else {
          stream.Write("{0,-8}= {1, -70}", name, value + " / " + comment);
        }
      } else {
        stream.Write("{0,-8}= {1, 20} / {2, -47}", name, value, comment);
      }
      headerCount++;
    }

    public void Write(Dictionary<String, String> headers, int[,] data) {
      int width = data.GetLength(0);
      int height = data.GetLength(1);

      Write("SIMPLE", "T", "the file does conform to the standard");
      Write("BITPIX", "16", "bits per data value");
      Write("NAXIS", "2", "number of axes");

      Write("NAXIS1", width.ToString(), "size of the axis 1");
      Write("NAXIS2", height.ToString(), "size of the axis 2");

      Write("BZERO", "32768", "offset data range");
      Write("BSCALE", "1", "scaling factor");

      Write("DATE", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'", "date of file creation");
      Write("CREATOR", "'INDI'", "http://maker.example/windi");
      if(headers != null) {
        foreach (KeyValuePair<string, string> entry in headers) {
          Write(entry.Key, entry.Value, "");
        }
      }

      Write("END", null, null);
      // Blank cards fill the header to a whole block, e.g. 12 cards are followed by 24 blanks.
      while (headerCount % 36 != 0) {
        Write("", null, null);
      }

      // The text writer buffers, so without this flush the pixels would land ahead of the header.
      stream.Flush();
      BinaryWriter bw = new BinaryWriter(stream.BaseStream); 
      for (int i = 0; i < height; i++) {
        for (int j = 0; j < width; j++) {
          // With BZERO 32768 the stored value is the pixel minus 32768, high byte first: 0 becomes
          // 0x80 0x00 and 65535 becomes 0x7F 0xFF. The first index runs fastest, matching NAXIS1.
          int val = data[j, i] - 32768;
          bw.Write((byte)((val >> 8) & 0xff));
          bw.Write((byte)(val & 0xff));
        }
      }

      // 1440 shorts make one 2880-byte block; an exact multiple gives 1440 and adds nothing.
      int remainingShorts = 1440 - ((width * height) % 1440);
      if (remainingShorts < 1440) {
        while (remainingShorts-- > 0) bw.Write((short)0);
      }
      bw.Flush();
    }

    public void Write(Dictionary<String, String> headers, int[,,] data) {
      int width = data.GetLength(0);
      int height = data.GetLength(1);
      int depth = data.GetLength(2);

      Write("SIMPLE", "T", "the file does conform to the standard");
      Write("BITPIX", "16", "bits per data value");
      Write("NAXIS", "3", "number of axes");

      Write("NAXIS1", width.ToString(), "size of the axis 1");
      Write("NAXIS2", height.ToString(), "size of the axis 2");
      Write("NAXIS3", depth.ToString(), "size of the axis 3");
      Write("EXTEND", "T", "the FITS file contain extensions");

      Write("BZERO", "32768", "offset data range");
      Write("BSCALE", "1", "scaling factor");

      Write("DATE", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'", "date of file creation");
      Write("CREATOR", "'Dashboard'", "file creator");
      if (headers != null) {
        foreach (KeyValuePair<string, string> entry in headers) {
          Write(entry.Key, entry.Value, "no comment");
        }
      }

      Write("END", null, null);
      while (headerCount % 36 != 0) {
        Write("", null, null);
      }

      stream.Flush();
      BinaryWriter bw = new BinaryWriter(stream.BaseStream); 
      // Planes follow one another, each laid out in the same row order as the two-axis case.
      for (int k = 0; k < depth; k++) {
        for (int i = 0; i < height; i++) {
          for (int j = 0; j < width; j++) {
            int val = data[j, i, k] - 32768;
            bw.Write((byte)((val >> 8) & 0xff));
            bw.Write((byte)(val & 0xff));
          }
        }
      }
      int remainingShorts = 1440 - ((width * height * depth) % 1440);
      if (remainingShorts < 1440) {
        while (remainingShorts-- > 0) bw.Write((short)0);
      }
      bw.Flush();
    }

    /// <summary>
    /// Closing the writer also closes the MemoryStream it wraps.
    /// </summary>
    public void close() {
      stream.Close();
    }
  }
}
