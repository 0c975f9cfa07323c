/*
 * Stores app data in a "DalnoRex" folder under the user's local application data, with each named
 * file encrypted by AES-GCM. The 32-byte key is created once, protected by Windows DPAPI for the
 * current account, and kept in memory after first use. Typed helpers turn values into JSON or
 * UTF-8 bytes and pass through SaveEncrypted/LoadEncrypted. The loaders return null or a fresh
 * default when a file is missing, too short, altered or unreadable, instead of throwing. Logout
 * deletes only the account-related files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalnoRex.App;

/// <summary>
/// Cache local: sessão, lista, posições, favoritos e definições, encriptados com AES-GCM.
/// A chave AES fica protegida pelo DPAPI do Windows (ligada à conta deste utilizador) em data.key.
/// </summary>
internal static class LocalStore
{
    /// <summary>
    /// Base folder for the key, every data file and the image cache; the helpers create it on
    /// demand before writing.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalnoRex");

    /// <summary>
    /// Holds the decrypted key after the first Key access, so data.key is read and unprotected at
    /// most once per process.
    /// </summary>
    private static byte[]? _key;

    private static byte[] Key
    {
        get
        {
            if (_key is not null) return _key;
            // The key file lives in the same folder, so the folder must exist before it is read or
            // written.
            Directory.CreateDirectory(Dir);
            var keyPath = Path.Combine(Dir, "data.key");
            if (File.Exists(keyPath))
            {
                // CurrentUser scope means only the same Windows account can unprotect the key; any
                // failure leaves _key null so a new key is made below.
                try { _key = ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser); }
                catch { _key = null; }   // ficheiro ilegível ou corrompido → gera nova
            }
            // This also replaces a key of the wrong length. Overwriting data.key makes files
            // encrypted under the old key fail authentication in LoadEncrypted, so they read as
            // null.
            if (_key is null || _key.Length != 32)
            {
                _key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(keyPath, ProtectedData.Protect(_key, null, DataProtectionScope.CurrentUser));
            }
            return _key;
        }
    }

    private static string PathFor(string name) => Path.Combine(Dir, name);

    // AES-GCM: [12 nonce][16 tag][ciphertext]. Leitura tolerante a falha (null) — nunca rebenta o arranque.
    public static void SaveEncrypted(string name, byte[] plain)
    {
        Directory.CreateDirectory(Dir);
        // A fresh random 12-byte nonce on every write keeps nonces from repeating, since one key
        // encrypts every file.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM ciphertext is exactly as long as the plaintext; the 16-byte tag is held apart.
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(Key, 16)) gcm.Encrypt(nonce, plain, cipher, tag);
        using var fs = File.Create(PathFor(name));
        // Layout is nonce, tag, ciphertext; a 100-byte plaintext gives a 128-byte file.
        // File.Create truncates any earlier content first.
        fs.Write(nonce); fs.Write(tag); fs.Write(cipher);
    }

    public static byte[]? LoadEncrypted(string name)
    {
        try
        {
            var path = PathFor(name);
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            // A file under 28 bytes cannot hold nonce and tag; one of exactly 28 bytes decrypts to
            // an empty array.
            if (data.Length < 12 + 16) return null;
            // Plaintext length is the file length minus 28, e.g. 128 → 100.
            var plain = new byte[data.Length - 28];
            // Decrypt throws when the tag does not match (other key, altered bytes), and the catch
            // below turns that into null.
            using (var gcm = new AesGcm(Key, 16))
                gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return plain;
        }
        catch { return null; }
    }

    public static void SaveJson(string name, object value) =>
        SaveEncrypted(name, JsonSerializer.SerializeToUtf8Bytes(value));

    public static T? LoadJson<T>(string name) where T : class
    {
        var d = LoadEncrypted(name);
        if (d is null) return null;
        // Bad JSON also yields null, so callers see the same result as a missing file.
        try { return JsonSerializer.Deserialize<T>(d); } catch { return null; }
    }

    public static void Delete(string name)
    {
        // Errors are swallowed, so a locked or undeletable file is left in place silently.
        try { var p = PathFor(name); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    // ---- Sessão ----
    public sealed class SessionData { public string U { get; set; } = ""; public string P { get; set; } = ""; }
    /// <summary>
    /// The user name and password are stored exactly as given, inside the encrypted file.
    /// </summary>
    public static void SaveSession(string user, string pass) => SaveJson("session.bin", new SessionData { U = user, P = pass });
    public static SessionData? LoadSession() => LoadJson<SessionData>("session.bin");

    // ---- Playlist .m3u (texto) ----
    public static void SavePlaylist(string text) => SaveEncrypted("playlist.enc", Encoding.UTF8.GetBytes(text));
    public static string? LoadPlaylist() { var d = LoadEncrypted("playlist.enc"); return d is null ? null : Encoding.UTF8.GetString(d); }

    // ---- Posições (continuar de onde ficou): pos + len ----
    public sealed class PositionEntry { public long Pos { get; set; } public long Len { get; set; } }
    public static Dictionary<string, PositionEntry> LoadPositions()
    {
        var d = LoadEncrypted("positions.bin");
        if (d is null) return new Dictionary<string, PositionEntry>();
        // Current format maps a key to position and length; a JSON null body becomes an empty map.
        try { return JsonSerializer.Deserialize<Dictionary<string, PositionEntry>>(d) ?? new Dictionary<string, PositionEntry>(); }
        catch
        {
            // Compatibilidade: formato antigo só com posições em ms
            try
            {
                // Fallback for a map of plain numbers. {"a":5000} becomes Pos 5000, Len 0; if this
                // also fails, an empty map is returned.
                var old = JsonSerializer.Deserialize<Dictionary<string, long>>(d);
                return old is null ? new Dictionary<string, PositionEntry>()
                    : old.ToDictionary(kv => kv.Key, kv => new PositionEntry { Pos = kv.Value, Len = 0 });
            }
            catch { return new Dictionary<string, PositionEntry>(); }
        }
    }
    public static void SavePositions(Dictionary<string, PositionEntry> positions) => SaveJson("positions.bin", positions);

    // ---- Favoritos ----
    public static List<DalnoRex.Core.FavoriteEntry> LoadFavorites() => LoadJson<List<DalnoRex.Core.FavoriteEntry>>("favorites.bin") ?? new();
    public static void SaveFavorites(List<DalnoRex.Core.FavoriteEntry> favorites) => SaveJson("favorites.bin", favorites);

    // ---- Configuração do painel (JSON) ----
    public static void SavePanelConfig(string json) => SaveEncrypted("panelconfig.enc", Encoding.UTF8.GetBytes(json));
    public static string? LoadPanelConfig() { var d = LoadEncrypted("panelconfig.enc"); return d is null ? null : Encoding.UTF8.GetString(d); }

    // ---- Marcas de renovação (key + dia) ----
    public sealed class RenewalMarksData { public string Key { get; set; } = ""; public string Day { get; set; } = ""; }
    /// <summary>
    /// With no file, Key and Day are both empty strings.
    /// </summary>
    public static RenewalMarksData LoadRenewalMarks() => LoadJson<RenewalMarksData>("renewal.bin") ?? new();
    public static void SaveRenewalMarks(string key, string day) => SaveJson("renewal.bin", new RenewalMarksData { Key = key, Day = day });

    // ---- Definições do player (legendas) ----
    public sealed class SettingsData { public bool SubsEnabled { get; set; } = true; public int SubSize { get; set; } = 1; }

    /// <summary>
    /// Properties absent from the JSON keep their initializers, so subtitles default to on and
    /// SubSize to 1.
    /// </summary>
    public static SettingsData LoadSettings() => LoadJson<SettingsData>("settings.bin") ?? new SettingsData();
    public static void SaveSettings(SettingsData s) => SaveJson("settings.bin", s);

    // ---- "Sair da conta" ----
    // Apaga a sessão, a lista em cache, as posições, os favoritos e as marcas de renovação.
    // Mantém o cache de imagens.
    public static void ClearSessionAndCache()
    {
        // settings.bin and panelconfig.enc are not in this list, so they survive logout along with
        // the image cache.
        Delete("session.bin");
        Delete("playlist.enc");
        Delete("positions.bin");
        Delete("favorites.bin");
        Delete("renewal.bin");
    }

    /// <summary>Pasta da cache de imagens.</summary>
    public static string ImageCacheDir
    {
        // The folder is created on every access, so callers can write into the returned path
        // directly.
        get { var d = Path.Combine(Dir, "imgcache"); Directory.CreateDirectory(d); return d; }
    }
}
