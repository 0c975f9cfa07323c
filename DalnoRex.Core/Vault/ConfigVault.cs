namespace DalnoRex.Core.Vault;

/// <summary>Access to the encrypted built-in settings: the preset subscription server and the panel base URL.</summary>
public static class ConfigVault
{
    /// <summary>Decrypts the preset subscription URL. Returns null on any failure (never throws).</summary>
    public static string? GetPresetServer()
    {
        try { return VaultCore.Decrypt(VaultBlob.E, VaultCore.Fingerprint(), VaultCore.Material()); }
        catch { return null; }
    }

    public static bool HasPreset() => GetPresetServer() != null;

    /// <summary>Decrypts the panel base URL. Returns null on any failure.</summary>
    public static string? GetPanelBaseUrl()
    {
        try { return VaultCore.Decrypt(VaultBlob.E2, VaultCore.Fingerprint(), VaultCore.Material()); }
        catch { return null; }
    }
}

/// <summary>Key material tables, stored XOR-masked.</summary>
internal static partial class KeyTables   // P0, P1
{
    public const byte C0 = 0xBF;
    public const byte C1 = 0x05;
    public static readonly byte[] P0 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    public static readonly byte[] P1 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
}

internal static partial class KeyTables   // P2, P3
{
    public const byte C2 = 0xAB;
    public const byte C3 = 0x12;
    public static readonly byte[] P2 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    public static readonly byte[] P3 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
}

internal static partial class KeyTables   // P4, P5, G0, G1
{
    public const byte C4 = 0xF2;
    public const byte C5 = 0x1A;
    public static readonly byte[] P4 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    public static readonly byte[] P5 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    public const byte GC0 = 0xE0;
    public const byte GC1 = 0xD3;
    public static readonly byte[] G0 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    public static readonly byte[] G1 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
}

/// <summary>Key derivation and two-layer AES-GCM encryption used by <see cref="ConfigVault"/>.</summary>
public static class VaultCore
{
    /// <summary>material[s * 16 + i] = tabs[s][i] XOR cross[s]</summary>
    public static byte[] Material()
    {
        var tabs = new[] { KeyTables.P0, KeyTables.P1, KeyTables.P2, KeyTables.P3, KeyTables.P4, KeyTables.P5 };
        var cross = new[] { KeyTables.C0, KeyTables.C1, KeyTables.C2, KeyTables.C3, KeyTables.C4, KeyTables.C5 };
        var material = new byte[96];
        for (int s = 0; s < 6; s++)
            for (int i = 0; i < 16; i++)
                material[s * 16 + i] = (byte)(tabs[s][i] ^ cross[s]);
        return material;
    }

    /// <summary>32-byte fingerprint: G0 and G1 un-masked with their constants, concatenated in that order.</summary>
    public static byte[] Fingerprint()
    {
        var fp = new byte[32];
        for (int b = 0; b < 16; b++)
        {
            fp[b] = (byte)(KeyTables.G0[b] ^ KeyTables.GC0);
            fp[16 + b] = (byte)(KeyTables.G1[b] ^ KeyTables.GC1);
        }
        return fp;
    }

    private static byte[] Derive(byte[] fingerprint, byte[] material, byte tag, int rounds)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var buf = new byte[1 + fingerprint.Length + material.Length];
        buf[0] = tag;
        fingerprint.CopyTo(buf, 1);
        material.CopyTo(buf, 1 + fingerprint.Length);
        var d = sha.ComputeHash(buf);
        for (int k = 1; k < rounds; k++)
        {
            var next = new byte[d.Length + material.Length];
            d.CopyTo(next, 0);
            material.CopyTo(next, d.Length);
            d = sha.ComputeHash(next);
        }
        return d;
    }

    /// <summary>AES-GCM encrypt; the 16-byte tag is appended to the ciphertext.</summary>
    private static byte[] GcmEncrypt(byte[] key, byte[] iv, byte[] input)
    {
        var cipher = new byte[input.Length];
        var tag = new byte[16];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, 16))
            gcm.Encrypt(iv, input, cipher, tag);
        return cipher.Concat(tag).ToArray();
    }

    private static byte[] GcmDecrypt(byte[] key, byte[] iv, byte[] input)
    {
        if (input.Length < 16) throw new System.Security.Cryptography.CryptographicException("bad length");
        var cipher = input[..^16];
        var tag = input[^16..];
        var plain = new byte[cipher.Length];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, 16))
            gcm.Decrypt(iv, cipher, tag, plain);
        return plain;
    }

    public static string Encrypt(string plain, byte[] fingerprint, byte[] material)
    {
        var iv1 = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var inner = GcmEncrypt(Derive(fingerprint, material, 0x11, 1200), iv1, System.Text.Encoding.UTF8.GetBytes(plain));
        var blob = iv1.Concat(inner).ToArray();
        var iv2 = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var outer = GcmEncrypt(Derive(fingerprint, material, 0x27, 2000), iv2, blob);
        return Convert.ToBase64String(iv2.Concat(outer).ToArray());
    }

    public static string Decrypt(string encoded, byte[] fingerprint, byte[] material)
    {
        var raw = Convert.FromBase64String(encoded);
        if (raw.Length < 56) throw new System.Security.Cryptography.CryptographicException("bad length");
        var iv2 = raw[..12];
        var blob = GcmDecrypt(Derive(fingerprint, material, 0x27, 2000), iv2, raw[12..]);
        if (blob.Length < 28) throw new System.Security.Cryptography.CryptographicException("bad inner length");
        var iv1 = blob[..12];
        var plain = GcmDecrypt(Derive(fingerprint, material, 0x11, 1200), iv1, blob[12..]);
        return System.Text.Encoding.UTF8.GetString(plain);
    }
}

/// <summary>Ciphertext constants. Plaintext never in source.</summary>
internal static class VaultBlob
{
    public const string E = "zdsASuJOP/LZPW9Q3wMJ8oC9vci4tU5aBVuP2Z8iDGitbvYGis6ZJ/VdXLSt0gZ6ioKfsLeKbDu1HBSkHIbDF7RYIWQ5rQU6QVcPmgMPOW69P38Gdw==";
    public const string E2 = "EQu7FzW3F/6rMnPg6spgPuTOSDOZlL9AKtyGKZ1xmrmJwWN3/hAHEB2wtbNv6bPlYh4082eQiXlFGubQqgxbId7OuTXoQtDz5i94IlnUakNKVYUFdn1SrvmcO4SG3Q==";
}
