// Stand-in for the outside ObberaZlib library (ObberaZlib.Zlib): zlib (RFC 1950) compression, handed on to
// System.IO.Compression.ZLibStream.
using System.IO.Compression;

namespace ObberaZlib;

public class Zlib
{
    public byte[] compressByteArray(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new ZLibStream(output, CompressionLevel.Optimal))
            z.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public byte[] decompressByteArray(byte[] data)
    {
        using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        z.CopyTo(output);
        return output.ToArray();
    }

    public void compressFile(string inFile, string outFile) => File.WriteAllBytes(outFile, compressByteArray(File.ReadAllBytes(inFile)));

    public void decompressFile(string inFile, string outFile) => File.WriteAllBytes(outFile, decompressByteArray(File.ReadAllBytes(inFile)));
}
