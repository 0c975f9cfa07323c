namespace DalnoRex.App;

/// <summary>Guarda as ações de paragem dos players. Nada nas fontes deteta tráfego que as dispare.</summary>
internal static class TrafficWatch
{
    private static readonly List<Action> Stops = new();

    public static void RegisterStop(Action stop) { lock (Stops) Stops.Add(stop); }

    public static void UnregisterStop(Action stop) { lock (Stops) Stops.Remove(stop); }
}
