// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

namespace Steamworks;

/// <summary>Stand-in only: a lobby's distance band from the local user.</summary>
public enum LobbyDistance
{
    Close,
    Far,
    Worldwide
}
