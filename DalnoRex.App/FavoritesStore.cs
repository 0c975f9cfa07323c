/*
 * Keeps the favorites list in memory, loaded from LocalStore once at construction. Lookup,
 * toggling and section filtering are handed to the Favorites helpers. Each toggle writes the whole
 * list back to disk and then raises Changed. The static builders create the entries whose Key
 * decides identity.
 */
using DalnoRex.Core;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.App;

/// <summary>Guarda em memória + disco a lista de favoritos. Avisa por eventos quando muda.</summary>
internal sealed class FavoritesStore
{
    private List<FavoriteEntry> _list;

    public FavoritesStore()
    {
        _list = LocalStore.LoadFavorites();
    }

    public IReadOnlyList<FavoriteEntry> All => _list;

    public event Action? Changed;

    public bool Contains(string key) => Favorites.Contains(_list, key);

    public bool IsFavorite(FavoriteEntry? entry)
        => entry != null && Contains(entry.Key);

    /// <summary>Liga/desliga; grava em disco e dispara Changed.</summary>
    public bool Toggle(FavoriteEntry entry)
    {
        // The result replaces _list; the list is saved before Changed fires, so handlers read the
        // updated list.
        var (updated, nowFavorite) = Favorites.Toggle(_list, entry);
        _list = updated;
        LocalStore.SaveFavorites(_list);
        Changed?.Invoke();
        return nowFavorite;
    }

    public List<FavoriteEntry> ForSection(string section)
        => Favorites.ForSection(_list, section);

    /// <summary>
    /// The key comes from the item's section and URL, so the same stream under another section is a
    /// separate favorite.
    /// </summary>
    public static FavoriteEntry ForItem(M3u.Item item) => new()
    {
        Key = Favorites.KeyForItem(item.Section, item.Url),
        Section = item.Section, Title = item.Name, Logo = item.Logo,
        Group = item.Group, Url = item.Url
    };

    /// <summary>
    /// A series has no single stream, so Url is empty and the key is built from the group title and
    /// base name.
    /// </summary>
    public static FavoriteEntry ForSeries(SeriesGrouper.Group group) => new()
    {
        Key = Favorites.KeyForSeries(group.GroupTitle, group.BaseName),
        Section = "series", Title = group.BaseName,
        Logo = group.Logo, Group = group.GroupTitle, Url = ""
    };
}
