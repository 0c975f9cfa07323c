using DalnoRex.Core;

namespace DalnoRex.App;

/// <summary>Entrada da janela de player: título + URL a tocar.</summary>
internal sealed class PlayEntry
{
    public required string Title { get; init; }
    public required string Url { get; init; }
    /// <summary>
    /// Live entries are channels; other entries are expected to leave Fav null.
    /// </summary>
    public bool IsLive { get; init; }                 // canal: mostra EPG e ADD FAVORITO
    public FavoriteEntry? Fav { get; init; }          // chave estável do favorito (canal) ou null
    /// <summary>
    /// Empty rather than null, so the history entry can always store a logo value.
    /// </summary>
    public string Logo { get; init; } = "";           // para o registo de "Visto ultimamente"
}
