// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System;

namespace Steamworks;

/// <summary>A 64-bit Steam id for a user or a lobby.</summary>
public struct SteamId : IEquatable<SteamId>
{
    public ulong Value;

    public static implicit operator SteamId(ulong value)
    {
        return new SteamId { Value = value };
    }

    public static implicit operator ulong(SteamId id)
    {
        return id.Value;
    }

    public bool Equals(SteamId other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        return obj is SteamId other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    public static bool operator ==(SteamId left, SteamId right)
    {
        return left.Value == right.Value;
    }

    public static bool operator !=(SteamId left, SteamId right)
    {
        return left.Value != right.Value;
    }

    public override string ToString()
    {
        return Value.ToString();
    }
}
