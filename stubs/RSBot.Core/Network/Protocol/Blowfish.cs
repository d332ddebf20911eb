// Stands in for the host bot's Blowfish: the same calls on the Blowfish cipher of the
// BouncyCastle.Cryptography package (ECB, data padded with NULs to whole 8-byte blocks).
// Its built-in key is this stand-in's own value, not the host bot's, so files written by the
// real bot do not read back with it; the stand-in's own files do.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace RSBot.Core.Network.Protocol;

/// <summary>Blowfish with a built-in key, for the bot's stored secrets.</summary>
public class Blowfish
{
    private const int BlockSize = 8;

    /// <summary>The stand-in's own key.</summary>
    private static readonly byte[] Key = "stand-in key"u8.ToArray();

    /// <summary>Encrypts the data, padded with NULs to whole blocks.</summary>
    public byte[] Encode(byte[] data)
    {
        var padded = new byte[(data.Length + BlockSize - 1) / BlockSize * BlockSize];
        data.CopyTo(padded, 0);
        return Run(true, padded);
    }

    /// <summary>Decrypts the data; null when it is not whole blocks. The padding NULs stay.</summary>
    public byte[]? Decode(byte[] data) => data.Length % BlockSize == 0 ? Run(false, data) : null;

    private static byte[] Run(bool encrypt, byte[] data)
    {
        var engine = new BlowfishEngine();
        engine.Init(encrypt, new KeyParameter(Key));
        var output = new byte[data.Length];
        for (var offset = 0; offset < data.Length; offset += BlockSize)
            engine.ProcessBlock(data, offset, output, offset);
        return output;
    }
}
