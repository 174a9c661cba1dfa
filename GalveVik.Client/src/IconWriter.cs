using System.IO;

namespace GalveVik.Client;

/// <summary>
/// Gera um ícone (.ico) a partir de uma PNG.
/// .NET (System.Drawing) não grava ICOs com quadros PNG de 256px — então escrevemos o formato
/// ICO à mão: header + diretório + bytes PNG da imagem.
/// </summary>
public static class IconWriter
{
    /// <summary>Empacota um PNG (uma imagem) num .ico de 1 quadro, preservando o tamanho em que foi decodificado.</summary>
    public static byte[] PngToIco(byte[] png)
    {
        // Dimensões da imagem (lê do cabeçalho do PNG: largura/altura em bytes 16-23, big-endian).
        int w = 256, h = 256;
        // Inputs shorter than the 24 bytes needed to reach the IHDR width and height keep the 256
        // default, so the entry then claims 256x256.
        if (png.Length >= 24)
        {
            w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        }
        // The entry holds one byte per side; 256 or more, and a zero or negative value read from
        // the high bit, all become 0, which means 256.
        byte widthByte = (byte)(w >= 256 || w <= 0 ? 0 : w);  // no ICO, 0 == 256
        byte heightByte = (byte)(h >= 256 || h <= 0 ? 0 : h);
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        // ICONDIR (6 bytes)
        writer.Write((short)0);   // reserved
        // Type 1 marks an icon; 2 would be a cursor, whose entry fields carry a hotspot instead of
        // planes and bit depth.
        writer.Write((short)1);   // type = icon
        writer.Write((short)1);   // count = 1 imagem
        // ICONDIRENTRY (16 bytes)
        writer.Write(widthByte);   // largura (0 = 256)
        writer.Write(heightByte);  // altura  (0 = 256)
        writer.Write((byte)0);    // paleta de cores (0 = sem)
        writer.Write((byte)0);    // reserved
        writer.Write((short)1);   // color planes
        writer.Write((short)32);  // bits por pixel
        writer.Write(png.Length); // tamanho dos dados PNG
        // The single image starts right after the 6-byte header and one 16-byte entry, at 22;
        // adding a second entry would shift this offset.
        writer.Write(22);         // offset = 6 (header) + 16 (entry)
        writer.Write(png);
        return ms.ToArray();
    }
}
