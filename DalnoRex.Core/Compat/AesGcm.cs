using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>AES-GCM para o net48 (que não o tem), sobre o BouncyCastle, com a forma do AesGcm do .NET.</summary>
public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    private GcmBlockCipher Cipher(bool encrypt, byte[] nonce)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce));
        return gcm;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
    {
        var gcm = Cipher(true, nonce);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        int n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        Array.Copy(output, 0, ciphertext, 0, plaintext.Length);
        Array.Copy(output, plaintext.Length, tag, 0, _tagSize);
    }

    /// <summary>Uma tag errada lança CryptographicException, como no .NET.</summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var gcm = Cipher(false, nonce.ToArray());
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException e)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", e);
        }
        output.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
