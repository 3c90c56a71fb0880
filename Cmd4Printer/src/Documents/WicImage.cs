/*
 * Turns image bytes into GDI+ bitmaps. Decode uses the WPF codecs and ToBitmap to produce one
 * 32-bit BGRA Bitmap per frame. DecodeTga and DecodePsd parse their formats by hand into the same
 * byte layout. Header checks come before any pixel buffer is allocated. Bad or unsupported input
 * is reported as a DocumentException with a code such as CORRUPTED_FILE or UNSUPPORTED_FORMAT.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Cmd4Printer.Documents;

public static class WicImage
{
    public static Bitmap ToBitmap(BitmapSource src)
    {
        // Converting any source format to Bgra32 lets rows be copied straight into a
        // Format32bppArgb bitmap, whose bytes use the same B,G,R,A order.
        var conv = new FormatConvertedBitmap(
            src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Int32Rect.Empty copies the whole image, and the locked bitmap's stride is passed so WPF
        // writes each row where GDI+ expects it.
        conv.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * h, data.Stride);
        bmp.UnlockBits(data);
        // DPI is carried over only when both axes exceed 1; otherwise the bitmap keeps its default
        // resolution.
        if (src.DpiX > 1 && src.DpiY > 1)
        {
            bmp.SetResolution((float)src.DpiX, (float)src.DpiY);
        }
        return bmp;
    }

    public static List<Bitmap> Decode(byte[] data)
    {
        var list = new List<Bitmap>();
        using var ms = new MemoryStream(data);
        BitmapDecoder dec;
        try
        {
            // OnLoad reads all pixel data immediately, so the frames stay usable after the
            // MemoryStream is disposed when the method returns.
            dec = BitmapDecoder.Create(ms,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
        }
        catch (Exception ex)
        {
            // Any failure to create a decoder, including an unrecognised format, is reported this
            // way with the underlying message appended.
            throw new DocumentException("ENGINE_MISSING", Messages.Get("engine.codec_missing") + " (" + ex.Message + ")");
        }
        foreach (var f in dec.Frames)
        {
            list.Add(ToBitmap(f));
        }

        return list;
    }

    public static Bitmap DecodeTga(byte[] d)
    {
        if (d.Length < 18)
        {
            throw new DocumentException("CORRUPTED_FILE", "TGA header");
        }

        // Only type 2 or 3 (uncompressed) and 10 or 11 (RLE) are accepted, with no colour map, at
        // 8, 24 or 32 bits per pixel.
        int idLength = d[0];
        byte colorMap = d[1];
        int type = d[2];
        // Width and height are little-endian 16-bit values; bytes 0x80,0x02 give 640.
        int w = d[12] | (d[13] << 8), h = d[14] | (d[15] << 8);
        int bits = d[16], descriptor = d[17];
        if (colorMap != 0 || (type != 2 && type != 3 && type != 10 && type != 11) || w == 0 || h == 0)
        {
            throw new DocumentException("UNSUPPORTED_FORMAT", "TGA type " + type);
        }

        int bytes = bits / 8;
        if (bits != 8 && bits != 24 && bits != 32)
        {
            throw new DocumentException("UNSUPPORTED_FORMAT", "TGA depth " + bits);
        }

        // Pixel data starts after the 18-byte header and the image ID field, whose length is byte
        // 0.
        int p = 18 + idLength;
        bool raw = type == 2 || type == 3;
        long pixels = (long)w * h;
        long avail = (long)d.Length - p;
        // Checked before allocating: the BGRA output must fit in an int. Raw data must hold every
        // pixel. RLE can expand at most 128 pixels per byte, so a 100x100 RLE image needs at least
        // 79 bytes.
        if (pixels * 4 > int.MaxValue || avail < 0 || (raw ? pixels * bytes > avail : pixels > avail * 128))
        {
            throw new DocumentException("CORRUPTED_FILE", "TGA size");
        }

        var px = new byte[w * h * 4];
        int count = w * h, written = 0;
        int need = bytes == 1 ? 1 : (bytes == 4 ? 4 : 3);

        // Appends the pixel at offset 'at' as BGRA, copying gray into all three colours; alpha
        // stays 255 unless the depth is 32 bits. Pixels past count are dropped, so an overlong
        // last packet is clipped.
        void Put(int at)
        {
            if (written >= count)
            {
                return;
            }

            if (at < 0 || (long)at + need > d.Length)
            {
                throw new DocumentException("CORRUPTED_FILE", "TGA truncated");
            }

            byte r, g, b;
            byte a = 255;
            if (bytes == 1)
            {
                byte v = d[at]; b = v; g = v; r = v;
            }
            else
            {
                b = d[at]; g = d[at + 1]; r = d[at + 2];
                if (bytes == 4)
                {
                    a = d[at + 3];
                }
            }

            px[written * 4] = b;
            px[written * 4 + 1] = g;
            px[written * 4 + 2] = r;
            px[written * 4 + 3] = a;
            written++;
        }

        if (raw)
        {
            while (written < count)
            {
                Put(p);
                p += bytes;
            }
        }
        else
        {
            while (written < count)
            {
                if (p >= d.Length)
                {
                    throw new DocumentException("CORRUPTED_FILE", "TGA truncated");
                }

                byte packetHeader = d[p++];
                // The low 7 bits plus one give a run of 1 to 128. The top bit set means one pixel
                // value repeated; clear means that many literal pixels.
                int run = (packetHeader & 127) + 1;
                if ((packetHeader & 128) != 0)
                {
                    for (int k = 0; k < run; k++)
                    {
                        Put(p);
                    }
                    // A repeat packet consumes only one pixel's bytes, however long the run.
                    p += bytes;
                }
                else
                {
                    for (int k = 0; k < run; k++)
                    {
                        Put(p);
                        p += bytes;
                    }
                }
            }
        }

        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly, bmp.PixelFormat);
        // Descriptor bit 5 marks rows stored top-first. Otherwise rows are bottom-first, so with
        // h=4, output row 0 takes decoded row 3.
        bool topDown = (descriptor & 0x20) != 0;
        for (int row = 0; row < h; row++)
        {
            int src = (topDown ? row : h - 1 - row) * w * 4;
            // Rows are copied one at a time so each lands at the bitmap's Stride.
            Marshal.Copy(px, src, data.Scan0 + (row * data.Stride), w * 4);
        }

        bmp.UnlockBits(data);
        return bmp;
    }

    public static Bitmap DecodePsd(byte[] d)
    {
        // Big-endian readers; Be32 turns negative when the top byte is 0x80 or more, which is why
        // section lengths are cast to uint.
        int Be16(int i) => (d[i] << 8) | d[i + 1];
        int Be32(int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        // Throws unless n bytes starting at 'at' lie inside the buffer.
        void Need(long at, long n)
        {
            if (at < 0 || n < 0 || at + n > d.Length)
            {
                throw new DocumentException("CORRUPTED_FILE", "PSD truncated");
            }
        }

        // The first four bytes must match the PSD signature, and the full 26-byte header must be
        // present.
        if (d.Length < 26 || d[0] != 0x38 || d[1] != 0x42 || d[2] != 0x50 || d[3] != 0x53)
        {
            throw new DocumentException("CORRUPTED_FILE", "PSD signature");
        }

        // The fixed header offsets are channels 12, height 14, width 18, depth 22 and colour mode
        // 24; only 8-bit RGB (3) and grayscale (1) pass.
        int version = Be16(4), channels = Be16(12), h = Be32(14), w = Be32(18), depth = Be16(22), mode = Be16(24);
        if (depth != 8 || (mode != 3 && mode != 1))
        {
            throw new DocumentException("UNSUPPORTED_FORMAT", "PSD depth " + depth + " mode " + mode);
        }

        if (channels < 1 || w <= 0 || h <= 0 || (long)w * h * 4 > int.MaxValue)
        {
            throw new DocumentException("CORRUPTED_FILE", "PSD size");
        }

        // This skips two sections, each a 4-byte length and its body, then the next section, whose
        // length takes 8 bytes when version is 2, to reach the merged image data.
        long pos = 26;
        Need(pos, 4);
        pos += 4 + (uint)Be32((int)pos);
        Need(pos, 4);
        pos += 4 + (uint)Be32((int)pos);
        Need(pos, version == 2 ? 8 : 4);
        long imageDataLen = version == 2 ? ((long)Be32((int)pos) << 32) | (uint)Be32((int)pos + 4) : (uint)Be32((int)pos);
        if (imageDataLen < 0 || imageDataLen > d.Length)
        {
            throw new DocumentException("CORRUPTED_FILE", "PSD truncated");
        }

        pos += (version == 2 ? 8 : 4) + imageDataLen;
        Need(pos, 2);
        int p = (int)pos;
        int compression = Be16(p);
        p += 2;
        // Only the first three channels (RGB) or the first one (gray) are decoded; any later
        // channels are skipped.
        int planes = Math.Min(channels, mode == 3 ? 3 : 1);
        var plane = new byte[channels][];
        if (compression == 0)
        {
            for (int c = 0; c < planes; c++)
            {
                plane[c] = new byte[w * h];
                // Raw planes are w*h bytes each; truncated input copies what remains and leaves
                // the rest zero.
                int n = Math.Max(0, Math.Min(w * h, d.Length - p));
                Buffer.BlockCopy(d, p, plane[c], 0, n);
                p += n;
            }
        }
        else if (compression == 1)
        {
            // A table of byte counts comes first, one per row of every channel, 2 bytes each or 4
            // for version 2. The compressed rows follow in channel order.
            int countSize = version == 2 ? 4 : 2;
            Need(p, (long)channels * h * countSize);
            int[] counts = new int[channels * h];
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = countSize == 2 ? Be16(p) : Be32(p);
                p += countSize;
            }

            for (int c = 0; c < planes; c++)
            {
                plane[c] = new byte[w * h];
                for (int row = 0; row < h; row++)
                {
                    Need(p, counts[(c * h) + row]);
                    int end = p + counts[(c * h) + row], x = 0;
                    while (p < end && x < w)
                    {
                        // PackBits: n from 0 to 127 copies n+1 literal bytes, and -1 to -127
                        // repeats the next byte 1-n times. -128 is skipped. Example: 0xFD (-3)
                        // then 0x07 gives four 7s.
                        int n = (sbyte)d[p++];
                        if (n >= 0)
                        {
                            for (int k = 0; k <= n && x < w && p < end; k++)
                            {
                                plane[c][(row * w) + x++] = d[p++];
                            }
                        }
                        else if (n != -128)
                        {
                            if (p >= end)
                            {
                                break;
                            }

                            byte v = d[p++];
                            for (int k = 0; k < 1 - n && x < w; k++)
                            {
                                plane[c][(row * w) + x++] = v;
                            }
                        }
                    }

                    // Jumping to the row's counted end keeps a bad row from shifting where the
                    // next one starts.
                    p = end;
                }
            }
        }
        else
        {
            throw new DocumentException("UNSUPPORTED_FORMAT", "PSD compression " + compression);
        }

        // Format32bppRgb ignores the fourth byte. Grayscale reuses the one plane for red, green
        // and blue.
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly, bmp.PixelFormat);
        var rowBuffer = new byte[w * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w) + x;
                byte r = plane[0][i], g = planes == 3 ? plane[1][i] : r, b = planes == 3 ? plane[2][i] : r;
                rowBuffer[x * 4] = b;
                rowBuffer[(x * 4) + 1] = g;
                rowBuffer[(x * 4) + 2] = r;
                rowBuffer[(x * 4) + 3] = 255;
            }

            Marshal.Copy(rowBuffer, 0, data.Scan0 + (y * data.Stride), rowBuffer.Length);
        }

        bmp.UnlockBits(data);
        return bmp;
    }
}
