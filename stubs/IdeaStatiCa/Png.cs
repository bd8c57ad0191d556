// Stand-in for the pictures of IDEA StatiCa's connection reports: plain behaviour so the helper's code runs here.
using System.Buffers.Binary;
using System.IO.Compression;

namespace IdeaStatiCa.ConnectionApi.Api;

/// <summary>A 64x64 PNG per connection: the id's bits as cells, in a colour taken from the id.</summary>
static class Png
{
    /// <summary>
    /// IDEA StatiCa's report pictures show the connection itself. This stub's picture is a 64 by 64
    /// pattern built only from the id, so two connections with the same id get the same picture.
    /// </summary>
    public static byte[] ForConnection(int id)
    {
        const int size = 64, cell = 8;
        var hue = (uint)id * 137.508 % 360;
        var (r, g, b) = Hsv(hue, 0.65, 0.8);
        var rgb = new byte[size * size * 3];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var bit = (y / cell * (size / cell) + x / cell) % 32;
                var border = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                var on = border || (((uint)id >> bit) & 1) != 0;
                var i = (y * size + x) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = on ? (r, g, b) : ((byte)245, (byte)245, (byte)245);
            }
        return Encode(size, size, rgb);
    }

    static (byte, byte, byte) Hsv(double h, double s, double v)
    {
        var c = v * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x),
            3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        var m = v - c;
        return ((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    /// <summary>8-bit RGB, no interlace, every row with filter 0.</summary>
    public static byte[] Encode(int width, int height, byte[] rgb)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // truecolour

        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(rgb, y * width * 3, width * 3);
            }

        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        png.Write(head);
        png.Write(data);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(Crc32(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF);
        png.Write(crc);
    }

    static uint Crc32(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc;
    }
}
