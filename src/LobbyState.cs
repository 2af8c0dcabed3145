using System.Collections.Generic;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace LobbyRework;

/// <summary>
/// Everything StableLobbyManager knows about one Steam lobby: its last data, validity, host, friends,
/// probe results, and the row it is shown on with the values last written to that row.
/// </summary>
internal sealed class LobbyState
{
    public ulong LobbyId;
    public Lobby Lobby;
    public string Name;

    public bool Invalid;
    public string Reason;
    /// <summary>
    /// -1 while valid; otherwise the time the current invalid period started.
    /// </summary>
    public float InvalidSince = -1f;
    public bool Removed;
    public float LastSeenTime;
    public int ConsecutiveMisses;

    public ulong HostSteamId;
    public string HostName;
    public bool HostIsFriend;
    public bool HostIsBlocked;
    public bool HostConfirmedByProbe;
    /// <summary>
    /// Confirmed friends in this lobby by Steam id, with their display names.
    /// </summary>
    public readonly Dictionary<ulong, string> FriendsInLobby = new Dictionary<ulong, string>();
    /// <summary>
    /// Real members seen by the last probe by Steam id, with their display names.
    /// </summary>
    public readonly Dictionary<ulong, string> MembersInLobby = new Dictionary<ulong, string>();
    public bool MembersKnown;

    /// <summary>
    /// -1 until the lobby is first observed.
    /// </summary>
    public float FirstDetectedTime = -1f;
    /// <summary>
    /// int.MinValue until the first member count is observed.
    /// </summary>
    public int LastObservedPublicMemberCount = int.MinValue;
    public bool InitialProbeStarted;
    public bool ThirtySecondProbeStarted;
    public float LastProbeTime;
    public bool ProbeJoinRejected;
    public string ProbeJoinRejectReason;

    public LobbySlot Slot;
    public int CachedSlotInstanceId;
    public Graphic[] CachedGraphics;
    public Color[] CachedOriginalGraphicColors;
    public Button CachedJoinButton;
    public bool HasOriginalJoinInteractable;
    public bool OriginalJoinInteractable = true;
    public Image CachedInvalidOverlay;
    public Image CachedFriendOverlay;
    public TMP_Text CachedHostNameText;
    public TMP_Text CachedFriendsText;
    public LobbyInspectHover CachedInspectHover;

    public bool UnicodeFallbackApplied;
    public bool VisualStateInitialized;
    public bool AppliedInvalid;
    public bool AppliedBlockedHost;
    public bool AppliedFriendHighlight;
    public string AppliedName;
    public string AppliedHostName;
    public string AppliedFriendsText;
    public bool AppliedShowHostName;
    public bool AppliedShowFriends;
    public int AppliedMemberCount = int.MinValue;
    public int AppliedMaxMembers = int.MinValue;
}
