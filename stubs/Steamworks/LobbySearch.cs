// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System.Collections.Generic;

namespace Steamworks;

/// <summary>Stand-in only: one recorded lobby search (a LobbyQuery.RequestAsync call).</summary>
public sealed class LobbySearch
{
    public int MaxResults;
    public LobbyDistance Distance;
    public Dictionary<string, string> Filters;
}
