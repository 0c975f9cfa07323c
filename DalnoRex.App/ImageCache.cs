using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DalnoRex.App;

/// <summary>Capas e logótipos: descarregados uma vez para <see cref="LocalStore.ImageCacheDir"/>, depois lidos do disco.</summary>
internal static class ImageCache
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>Null em qualquer falha (rede, ficheiro ou imagem ilegível).</summary>
    public static async Task<Image?> LoadAsync(string url)
    {
        try
        {
            string name;
            using (var sha = SHA256.Create())
                name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "");
            var path = Path.Combine(LocalStore.ImageCacheDir, name);
            if (File.Exists(path)) return Decode(File.ReadAllBytes(path));
            var bytes = await Http.GetByteArrayAsync(url);
            // Só se guarda o que abre como imagem.
            var img = Decode(bytes);
            File.WriteAllBytes(path, bytes);
            return img;
        }
        catch { return null; }
    }

    /// <summary>Uma cópia já descodificada: no Mono, a imagem presa ao stream, vinda de outra thread, não se desenha.</summary>
    private static Image Decode(byte[] bytes)
    {
        using var src = Image.FromStream(new MemoryStream(bytes));
        return new Bitmap(src);
    }
}
