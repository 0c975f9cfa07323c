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
            if (File.Exists(path)) return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            var bytes = await Http.GetByteArrayAsync(url);
            // Só se guarda o que abre como imagem.
            var img = Image.FromStream(new MemoryStream(bytes));
            File.WriteAllBytes(path, bytes);
            return img;
        }
        catch { return null; }
    }
}
