// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks.Data;

/// <summary>An immutable-style lobby search: every With/Filter call returns a modified copy.</summary>
public struct LobbyQuery
{
    private const int DefaultMaxResults = 50;

    private int? maxResults;
    private LobbyDistance? distance;
    private Dictionary<string, string> filters;

    public LobbyQuery WithMaxResults(int max)
    {
        LobbyQuery copy = this;
        copy.maxResults = max;
        return copy;
    }

    public LobbyQuery FilterDistanceClose()
    {
        return WithDistance(LobbyDistance.Close);
    }

    public LobbyQuery FilterDistanceFar()
    {
        return WithDistance(LobbyDistance.Far);
    }

    public LobbyQuery FilterDistanceWorldwide()
    {
        return WithDistance(LobbyDistance.Worldwide);
    }

    public LobbyQuery WithKeyValue(string key, string value)
    {
        LobbyQuery copy = this;
        copy.filters = CopyFilters();
        copy.filters[key] = value;
        return copy;
    }

    public Task<Lobby[]> RequestAsync()
    {
        int max = maxResults ?? DefaultMaxResults;
        // An unset distance searches worldwide in this stub, whereas Steam's own default distance
        // filter keeps to nearby regions.
        LobbyDistance band = distance ?? LobbyDistance.Worldwide;
        Dictionary<string, string> wanted = CopyFilters();
        SteamNetwork.RecordSearch(new LobbySearch { MaxResults = max, Distance = band, Filters = CopyFilters() });

        List<Lobby> found = new List<Lobby>();
        foreach (LobbyRecord lobby in SteamNetwork.OpenLobbies)
        {
            if (found.Count >= max)
            {
                break;
            }

            if (lobby.Distance > band || !MatchesFilters(lobby, wanted))
            {
                continue;
            }

            found.Add(new Lobby(lobby.Id));
        }

        Lobby[] result = found.Count == 0 ? null : found.ToArray();
        // The task is already complete when returned, so awaiting code goes on at once, unlike
        // Steam, which answers the request later.
        return Task.FromResult(result);
    }

    private LobbyQuery WithDistance(LobbyDistance band)
    {
        LobbyQuery copy = this;
        copy.distance = band;
        return copy;
    }

    private Dictionary<string, string> CopyFilters()
    {
        return filters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(filters);
    }

    private static bool MatchesFilters(LobbyRecord lobby, Dictionary<string, string> wanted)
    {
        foreach (KeyValuePair<string, string> filter in wanted)
        {
            if (lobby.GetData(filter.Key) != (filter.Value ?? ""))
            {
                return false;
            }
        }

        return true;
    }
}
