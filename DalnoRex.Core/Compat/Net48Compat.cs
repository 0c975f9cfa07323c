using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace System;

/// <summary>
/// Membros que o net48 não tem e que o código chama como no .NET moderno.
/// Ficam no namespace System para que ambos os projetos os vejam sem mudar quem os chama.
/// </summary>
public static class Net48Compat
{
    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var b = new byte[count];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(b);
            return b;
        }
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Dns)
    {
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) =>
            Dns.GetHostAddressesAsync(host);
    }

    extension(long)
    {
        public static bool TryParse(ReadOnlySpan<char> s, out long result) => long.TryParse(s.ToString(), out result);
    }

    public static async Task<string> GetStringAsync(this HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken ct) =>
        content.ReadAsStringAsync();

    public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
}
