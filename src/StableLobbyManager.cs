using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace LobbyRework;

internal static class StableLobbyManager
{
    /// <summary>
    /// long.MinValue never equals a real version number, so the first GetGameVersionString call
    /// always builds the string. Later calls reuse the cached text until GameNetworkManager reports
    /// a different number.
    /// </summary>
    private static long cachedGameVersionNum = long.MinValue;
    private static string cachedGameVersionString = "";
    /// <summary>
    /// Memoizes the last "Wrong game version (...)" reason together with the lobby version it was
    /// built from. Evaluating many lobbies on the same foreign version then reuses one string
    /// instead of concatenating a new one each time.
    /// </summary>
    private static string cachedWrongVersionValue;
    private static string cachedWrongVersionReason;
    /// <summary>
    /// The scroll cache is keyed by the manager's instance id. When a different SteamLobbyManager
    /// appears, the ScrollRect and limiter are looked up again instead of pointing at components
    /// from the old browser.
    /// </summary>
    private static int cachedLobbyScrollManagerInstanceId = -1;
    private static ScrollRect cachedLobbyScrollRect;
    private static LobbyScrollWheelLimiter cachedLobbyScrollLimiter;
    /// <summary>
    /// Last SteamLobbyManager seen, set by Tick's search or by the Notify and Suppress entry
    /// points. Handlers that receive no manager argument read it, for example Show-menu toggles,
    /// row removal and inspect-icon creation. Unity's overloaded == makes a destroyed manager
    /// compare equal to null, which sends Tick back to searching.
    /// </summary>
    private static SteamLobbyManager cachedManager;

    /// <summary>
    /// Returns the game's version number as text, or null while no GameNetworkManager exists.
    /// EvaluateLobby treats null as "skip the version comparison" rather than as a mismatch.
    /// </summary>
    private static string GetGameVersionString()
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        if (manager == null)
        {
            return null;
        }

        long version = manager.gameVersionNum;
        if (version != cachedGameVersionNum)
        {
            cachedGameVersionNum = version;
            cachedGameVersionString = version.ToString();
        }

        return cachedGameVersionString;
    }

    /// <summary>
    /// Builds a reason such as "Wrong game version (45)" for a lobby whose "vers" data is "45". The
    /// ordinal comparison means only an exact textual match reuses the cached reason.
    /// </summary>
    private static string GetWrongVersionReason(string version)
    {
        if (!string.Equals(version, cachedWrongVersionValue, StringComparison.Ordinal))
        {
            cachedWrongVersionValue = version;
            cachedWrongVersionReason = "Wrong game version (" + version + ")";
        }

        return cachedWrongVersionReason;
    }

    /// <summary>
    /// Per-lobby records keyed by Steam lobby id. Any source can create an entry (background
    /// snapshot, vanilla list, currentLobbyList), and only Shutdown drops entries. A lobby that
    /// disappears and comes back therefore keeps its probe rejection, host identity and lifecycle
    /// flags.
    /// </summary>
    private static readonly Dictionary<ulong, LobbyState> States = new Dictionary<ulong, LobbyState>();
    /// <summary>
    /// Ids returned by the current background snapshot. ProcessSnapshot fills this set first, then
    /// uses it to find known lobbies that Steam no longer returned.
    /// </summary>
    private static readonly HashSet<ulong> SeenScratch = new HashSet<ulong>();
    private static readonly HashSet<ulong> VanillaLobbyIds = new HashSet<ulong>();
    /// <summary>
    /// Steam ids whose persona request is still awaiting. A second request for the same host is
    /// skipped until the first one finishes, whatever its outcome.
    /// </summary>
    private static readonly HashSet<ulong> HostPersonaRequestsInFlight = new HashSet<ulong>();
    /// <summary>
    /// Steam ids whose persona request produced a usable name. They are never requested again this
    /// session, while unresolved ids stay eligible for later requests.
    /// </summary>
    private static readonly HashSet<ulong> HostPersonaRequestsCompleted = new HashSet<ulong>();
    /// <summary>
    /// Shared map that GetExistingSlots returns. Callers must finish using it before anything calls
    /// GetExistingSlots again, because the next call clears and refills the same instance.
    /// </summary>
    private static readonly Dictionary<ulong, LobbySlot> ExistingSlotsScratch = new Dictionary<ulong, LobbySlot>();
    /// <summary>
    /// Reusable buffers for GetComponentsInChildren and sorting, so the per-frame and per-snapshot
    /// passes don't allocate new lists.
    /// </summary>
    private static readonly List<LobbySlot> ExistingSlotsListScratch = new List<LobbySlot>();
    private static readonly List<LobbySlot> ReflowScratch = new List<LobbySlot>();
    private static readonly List<LobbySlot> FilterSlotsScratch = new List<LobbySlot>();
    private static readonly HashSet<int> FilterSeenRootsScratch = new HashSet<int>();
    private static readonly List<RectTransform> FilterVisibleRowsScratch = new List<RectTransform>();
    /// <summary>
    /// Names buffer for GetFriendsDisplayValue. Only the joined string leaves that method, so
    /// reusing the list between calls is fine.
    /// </summary>
    private static readonly List<string> FriendDisplayNamesScratch = new List<string>();
    /// <summary>
    /// Friend label text per lobby id from before the current presence scan. It is compared
    /// afterwards so that only rows whose friend list actually changed get redrawn.
    /// </summary>
    private static readonly Dictionary<ulong, string> PreviousFriendDisplaysScratch = new Dictionary<ulong, string>();
    /// <summary>
    /// Debounce state for friend presence: the lobby each friend was last seen in.
    /// FriendPresenceCandidateSince holds when that sighting began.
    /// </summary>
    private static readonly Dictionary<ulong, ulong> FriendPresenceCandidateLobby = new Dictionary<ulong, ulong>();
    private static readonly Dictionary<ulong, float> FriendPresenceCandidateSince = new Dictionary<ulong, float>();
    /// <summary>
    /// Friends returned by the current presence scan. Candidates for any friend not in this set are
    /// purged at the end of the scan.
    /// </summary>
    private static readonly HashSet<ulong> FriendPresenceSeenScratch = new HashSet<ulong>();
    private static readonly List<ulong> FriendPresenceRemoveScratch = new List<ulong>();
    /// <summary>
    /// -1 forces a full row scan on the next Tick or GetExistingSlots call. Otherwise this value is
    /// compared with the container's child count to detect that vanilla added or removed rows.
    /// </summary>
    private static int cachedContainerChildCount = -1;
    /// <summary>
    /// Set whenever host, friend, validity or row topology changes. Tick and GetExistingSlots
    /// consume it to take the full reconciliation path instead of the cached fast path.
    /// </summary>
    private static bool uiScanRequested = true;
    /// <summary>
    /// Reflection handle to vanilla's private lobby array. It is null when the field does not
    /// exist, and GetCurrentLobbyList then logs once and returns null.
    /// </summary>
    private static readonly FieldInfo CurrentLobbyListField = AccessTools.Field(typeof(SteamLobbyManager), "currentLobbyList");
    /// <summary>
    /// Resolved once when the type initializes. A null value makes the first probe attempt disable
    /// probing for the rest of the session.
    /// </summary>
    private static readonly FieldInfo SteamLobbyEnteredEventField = FindSteamLobbyEnteredEventField();
    /// <summary>
    /// Handlers removed for the probe in progress. They are restored and the list cleared in the
    /// probe's finally block, and again by Shutdown.
    /// </summary>
    private static readonly List<Delegate> SuppressedBaseGameLobbyEnteredHandlers = new List<Delegate>();
    private static bool loggedMissingCurrentLobbyListField;
    private static float vanillaUiSettlingUntil = -1f;
    /// <summary>
    /// Throttle timestamps in unscaled seconds. Each pass runs once Time.unscaledTime reaches its
    /// value, and -1 means "run at the next opportunity".
    /// </summary>
    private static float nextCurrentLobbyOwnerScanTime = -1f;
    private static float nextFriendPresenceScanTime = -1f;
    private static float nextProbeQueueScanTime = -1f;
    /// <summary>
    /// FIFO of lobby ids waiting for a probe. LobbyProbeQueuedIds mirrors its contents so a lobby
    /// is never queued twice; both are updated together on enqueue and dequeue.
    /// </summary>
    private static readonly Queue<ulong> LobbyProbeQueue = new Queue<ulong>();
    private static readonly HashSet<ulong> LobbyProbeQueuedIds = new HashSet<ulong>();

    /// <summary>
    /// Unscaled time at which the next background query may start. Setting it to -1 (as
    /// SuppressVanillaServerListReload does) lets the next Tick query immediately.
    /// </summary>
    private static float nextQueryTime;
    /// <summary>
    /// True while RunBackgroundQuery is awaiting Steam. Tick won't start a second query, and
    /// TryStartNextLobbyProbe won't start a probe join while it is set.
    /// </summary>
    private static bool queryRunning;
    private static bool loggedBrowserDetected;
    /// <summary>
    /// Fingerprint of the last filter pass: search text, Show mask, hide-tags flag and child count.
    /// Any difference makes ApplyLocalNameSearch run again. The initial null differs from any
    /// trimmed search text, so the first pass always counts as a context change.
    /// </summary>
    private static string lastAppliedNameSearch = null;
    private static int lastAppliedSearchChildCount = -1;
    private static int lastAppliedShowFilterMask = -1;
    private static bool lastAppliedHideSearchTags;
    /// <summary>
    /// Set by anything that can change which rows match, such as validity, friends, blocked hosts
    /// or new rows. Cleared only after ApplyLocalNameSearch has run a pass.
    /// </summary>
    private static bool localSearchDirty = true;
    /// <summary>
    /// Remembers whether the previous pass filtered anything. This lets the first pass after a
    /// filter is cleared still run once and re-show rows it had hidden.
    /// </summary>
    private static bool localFilterWasActive;
    /// <summary>
    /// Unscaled time when the filtered result first became empty, or -1 while rows are visible. The
    /// blank-list message waits EmptyFilterMessageDelay seconds from this moment.
    /// </summary>
    private static float emptyFilterCandidateSince = -1f;

    private const float EmptyFilterMessageDelay = 0.75f;
    private const string ShowDropdownName = "LobbyReworkShowDropdown";
    /// <summary>
    /// The cloned TMP_Dropdown named ShowDropdownName. It stays null until
    /// EnsureLobbyBrowserControls clones one or finds an existing clone in the browser row.
    /// </summary>
    private static TMP_Dropdown showDropdown;
    /// <summary>
    /// The popup list object whose toggles have been rewired. It is compared by reference, so each
    /// newly created popup instance is patched exactly once.
    /// </summary>
    private static GameObject patchedShowDropdownList;
    /// <summary>
    /// Set while code itself writes toggle states. Item listeners return early during that window,
    /// so programmatic updates never count as user clicks.
    /// </summary>
    private static bool updatingShowDropdownItems;
    /// <summary>
    /// Bitwise OR of the Show*Mask constants, where 0 means "All". For example, Friends plus
    /// Blocked is 2 | 4 = 6. ToggleShowMenuOption never leaves the Joinable and Unjoinable bits set
    /// together.
    /// </summary>
    private static int selectedShowFilterMask;
    /// <summary>
    /// Independent of the mask. When true, lobbies whose name contains any configured search tag
    /// are hidden, even if "All" is selected.
    /// </summary>
    private static bool hideSearchTags;
    /// <summary>
    /// True once the search field, placeholder and Show dropdown have been set up for the manager
    /// identified by browserControlsManagerInstanceId. A different manager id resets setup.
    /// </summary>
    private static bool browserControlsSetupComplete;
    private static int browserControlsManagerInstanceId = -1;
    /// <summary>
    /// Bit values for selectedShowFilterMask. Their order matches the Show menu items 1 to 4 in
    /// ShowFilterBaseLabels.
    /// </summary>
    private const int ShowJoinableMask = 1;
    private const int ShowFriendsMask = 2;
    private const int ShowBlockedMask = 4;
    private const int ShowUnjoinableMask = 8;
    /// <summary>
    /// Raw configuration text that CachedSearchTags was parsed from. Null never equals the ordinal
    /// comparison target, so setting it to null forces a reparse.
    /// </summary>
    private static string cachedSearchTagsRaw;
    private static readonly List<string> CachedSearchTags = new List<string>();
    /// <summary>
    /// Becomes true only in a pass that destroyed both vanilla compatibility roots. Until then the
    /// removal attempt repeats every 0.5 seconds while controls are being set up.
    /// </summary>
    private static bool compatibilityControlsRemoved;
    private static bool detectedModsUiRemoved;
    private static bool challengeMoonUiRemoved;
    private static float nextCompatibilityUiSearchTime = -1f;

    /// <summary>
    /// Object names used both to create the added UI and to find it again in row hierarchies.
    /// Renaming one makes the cache lookups miss objects created earlier under the old name, so
    /// duplicates would accumulate.
    /// </summary>
    private const string InvalidOverlayName = "LobbyReworkInvalidOverlay";
    private const string FriendOverlayName = "LobbyReworkFriendOverlay";
    private const string HostNameLabelName = "LobbyReworkHostName";
    private const string FriendsLabelName = "LobbyReworkFriends";
    private const string InspectIconName = "LobbyReworkInspectIcon";
    private const string InspectTooltipName = "LobbyReworkInspectTooltip";
    private const string InspectTooltipTextName = "LobbyReworkInspectTooltipText";
    internal const string SteamProfileButtonName = "LobbyReworkSteamProfile";

    /// <summary>
    /// Used when the PollInterval configuration entry is missing.
    /// </summary>
    private const float DefaultBackgroundQueryInterval = 0.125f;
    /// <summary>
    /// Seconds a lobby must stay continuously invalid before its row is destroyed, unless
    /// configuration overrides it.
    /// </summary>
    private const float DefaultInvalidRemoveDelay = 30f;
    /// <summary>
    /// A lobby that background snapshots have not returned for at least this many seconds since it
    /// was last seen is marked "No longer returned by Steam".
    /// </summary>
    private const float MissingLobbyGraceSeconds = 5f;
    private const float VanillaUiSettleDelay = 0.5f;
    /// <summary>
    /// Cap passed to WithMaxResults for each background query.
    /// </summary>
    private const int MaxBackgroundLobbyResults = 100;
    /// <summary>
    /// Vertical distance in pixels between row positions. Compaction, appended-row placement and
    /// the upper clamp of the wheel scroll step all use it.
    /// </summary>
    private const float SlotSpacing = 42f;
    private const float DefaultLobbyScrollStep = 8f;
    /// <summary>
    /// Prefix of row objects this class instantiates. When two rows represent the same lobby,
    /// duplicate resolution keeps the row without this prefix.
    /// </summary>
    private const string AppendedRowPrefix = "LobbyReworkAppended_";
    /// <summary>
    /// Intervals in seconds between passes over vanilla's currentLobbyList and over friend
    /// presence.
    /// </summary>
    private const float CurrentLobbyOwnerScanInterval = 0.25f;
    private const float FriendPresenceScanInterval = 0.5f;

    // Presence encodes ONLY the lobby this machine is currently probing.
    // It is never a stored account "valid lobbies" list. Other Lobby Filter clients
    // use it to ignore their temporary probe member while hosting.
    private const string ProbePresenceFlagKey = "lobbyfilter_probe";
    /// <summary>
    /// IsFriendAdvertisingProbeForLobby needs the flag key to read exactly "1" and this key to
    /// parse to the inspected lobby's id before it treats a member as a probe.
    /// </summary>
    private const string ProbePresenceLobbyKey = "lobbyfilter_probe_lobby";

    // Lobby id this client currently advertises in its probe presence, or 0.
    private static ulong advertisedProbeLobbyId = 0;

    // A friend's presence in a lobby must hold this long before it is shown.
    private const float FriendPresenceConfirmationSeconds = 0.75f;
    /// <summary>
    /// One extra probe when a lobby has been known for this long, unless minimized probe exposure
    /// is on. The ThirtySecondProbeStarted flag ensures it happens at most once per lobby.
    /// </summary>
    private const float ThirtySecondFollowupProbeDelay = 30f;
    /// <summary>
    /// How long a successful probe stays joined before leaving, so Steam can report the owner and
    /// member list.
    /// </summary>
    private const float ProbeLingerSeconds = 1f;
    private const float ProbeQueueScanInterval = 0.25f;
    /// <summary>
    /// True from the moment ProbeLobbyOnce starts until its finally block. Only one probe runs at a
    /// time, and background queries wait while it is set.
    /// </summary>
    private static bool lobbyProbeRunning;
    private static ulong activeProbeLobbyId;
    /// <summary>
    /// Set by DisableLobbyProbing when handler suppression fails. It blocks all queuing and probe
    /// starts until Shutdown resets it.
    /// </summary>
    private static bool lobbyProbingDisabled;

    private static float lastSuccessfulBackgroundQueryTime = -1f;

    /// <summary>
    /// Per-frame entry point. Each pass below throttles itself, so calling this every frame stays
    /// cheap. The background query is the last step and starts only after nextQueryTime, with no
    /// query, probe or vanilla refresh in progress.
    /// </summary>
    internal static void Tick()
    {
        SteamLobbyManager manager = cachedManager;
        if (manager == null)
        {
            // FindObjectOfType is expensive, so it only runs while no manager is cached.
            manager = UnityEngine.Object.FindObjectOfType<SteamLobbyManager>();
            if (manager != null)
            {
                cachedManager = manager;
                // A newly found manager may own different row objects, so the next pass rescans
                // all rows instead of trusting cached slots.
                uiScanRequested = true;
            }
        }

        // Returns while the browser list is hidden or inactive, so no queries, probes or UI
        // changes happen outside the lobby browser.
        if (manager == null || manager.levelListContainer == null ||
            !manager.levelListContainer.gameObject.activeInHierarchy)
        {
            return;
        }

        if (!loggedBrowserDetected)
        {
            loggedBrowserDetected = true;
            Plugin.LogInfo("Steam lobby browser detected; background cache refresh active.");
        }

        // Controls are set up first so the search field text and Show dropdown state exist before
        // the filter pass below reads them.
        EnsureLobbyBrowserControls(manager);
        PatchOpenShowSelectionMenu();
        EnsureComfortableLobbyScroll(manager);

        // A changed child count is the cheap signal that vanilla added or removed rows since the
        // last scan.
        int childCount = manager.levelListContainer.childCount;
        if (uiScanRequested || childCount != cachedContainerChildCount)
        {
            ApplyKnownStatesToExistingSlots(manager);
            // The count is read again after the pass instead of reusing childCount. Destroy is
            // deferred to the end of the frame, so rows destroyed here still count now, and the
            // drop on the next frame triggers another scan.
            cachedContainerChildCount = manager.levelListContainer.childCount;
            uiScanRequested = false;
            // New or rebuilt rows must go through the filter again before they can show
            // unfiltered.
            localSearchDirty = true;
        }

        // Not forced, so the method returns early unless the filter context, child count or dirty
        // flag changed.
        ApplyLocalNameSearch(manager, false);
        RefreshHostInfoFromCurrentLobbyList(manager);
        RefreshKnownHostInfoFromSteamPresence();
        QueueEligibleLobbyProbes();
        TryStartNextLobbyProbe();

        // Only the background query is gated by this interval; the passes above run every frame
        // under their own throttles.
        if (Time.unscaledTime < nextQueryTime)
        {
            return;
        }

        // A configured PollInterval of 0 or less becomes 0.01 s. Because queryRunning blocks
        // overlap, queries then run back to back rather than in parallel.
        float interval = Plugin.PollInterval == null
            ? DefaultBackgroundQueryInterval
            : Mathf.Max(0.01f, Plugin.PollInterval.Value);
        // The next slot is scheduled before the busy checks, so a blocked attempt waits a full
        // interval instead of retrying every frame.
        nextQueryTime = Time.unscaledTime + interval;

        // Skips while our own query or probe join is active or vanilla is still waiting for its
        // lobby data, so the two refresh paths never run at once.
        if (queryRunning ||
            lobbyProbeRunning ||
            GameNetworkManager.Instance == null ||
            GameNetworkManager.Instance.waitingForLobbyDataRefresh)
        {
            return;
        }

        // Fire-and-forget async call. queryRunning, set on its first line, stops Tick from
        // starting another before this one completes.
        RunBackgroundQuery(manager);
    }

    /// <summary>
    /// Clamps the configured wheel step to the range 0.25 to SlotSpacing pixels. For example, 100
    /// becomes 42 and 0 becomes 0.25, so a single wheel event never moves more than one row height.
    /// </summary>
    internal static float GetLobbyScrollStep()
    {
        return Mathf.Clamp(
            Plugin.LobbyScrollStep == null ? DefaultLobbyScrollStep : Plugin.LobbyScrollStep.Value,
            0.25f,
            SlotSpacing);
    }

    /// <summary>
    /// Zeroes the ScrollRect's own wheel sensitivity and makes sure a LobbyScrollWheelLimiter sits
    /// on the same object, pointed at that ScrollRect and the lobby container. The lookup is redone
    /// only when the cached ScrollRect is gone or the manager changed.
    /// </summary>
    private static void EnsureComfortableLobbyScroll(SteamLobbyManager manager)
    {
        if (manager == null || manager.levelListContainer == null)
        {
            return;
        }

        int managerId = manager.GetInstanceID();
        if (cachedLobbyScrollRect == null || cachedLobbyScrollManagerInstanceId != managerId)
        {
            cachedLobbyScrollManagerInstanceId = managerId;
            // Looks upward from the container first, then falls back to any ScrollRect under the
            // manager, including inactive ones.
            cachedLobbyScrollRect = manager.levelListContainer.GetComponentInParent<ScrollRect>();
            if (cachedLobbyScrollRect == null)
            {
                cachedLobbyScrollRect = manager.GetComponentInChildren<ScrollRect>(true);
            }

            // The limiter belongs to the old ScrollRect, so it is resolved again below for the new
            // one.
            cachedLobbyScrollLimiter = null;
        }

        if (cachedLobbyScrollRect == null)
        {
            return;
        }

        // Checked before writing so the property is not set every frame. If anything restores a
        // non-zero sensitivity, it is zeroed again on the next call.
        if (!Mathf.Approximately(cachedLobbyScrollRect.scrollSensitivity, 0f))
        {
            cachedLobbyScrollRect.scrollSensitivity = 0f;
        }

        if (cachedLobbyScrollLimiter == null)
        {
            // Reuses a limiter already on the object instead of stacking a second one on later
            // calls.
            cachedLobbyScrollLimiter = cachedLobbyScrollRect.GetComponent<LobbyScrollWheelLimiter>();
            if (cachedLobbyScrollLimiter == null)
            {
                cachedLobbyScrollLimiter = cachedLobbyScrollRect.gameObject.AddComponent<LobbyScrollWheelLimiter>();
            }

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    "Installed fixed lobby wheel scrolling at " +
                    $"{GetLobbyScrollStep():0.###} px per wheel event.");
            }
        }

        // Targets are assigned on every call, so the limiter follows the current ScrollRect and
        // container even after the cache is rebuilt.
        cachedLobbyScrollLimiter.TargetScrollRect = cachedLobbyScrollRect;
        cachedLobbyScrollLimiter.FallbackContent = manager.levelListContainer as RectTransform;
    }

    /// <summary>
    /// async void, so every exception is caught inside and only logged. The query asks for up to
    /// 100 lobbies with the same "vers" value as this game and a "tag" value of "none", within the
    /// distance band vanilla's sort setting selects.
    /// </summary>
    private static async void RunBackgroundQuery(SteamLobbyManager manager)
    {
        queryRunning = true;
        try
        {
            string version = GetGameVersionString();
            LobbyQuery query = SteamMatchmaking.LobbyList.WithMaxResults(MaxBackgroundLobbyResults);
            // Vanilla's setting 0 maps to close, 1 to far, and any other value to worldwide.
            switch (manager.sortByDistanceSetting)
            {
                case 0:
                    query = query.FilterDistanceClose().WithKeyValue("vers", version);
                    break;
                case 1:
                    query = query.FilterDistanceFar().WithKeyValue("vers", version);
                    break;
                default:
                    query = query.FilterDistanceWorldwide().WithKeyValue("vers", version);
                    break;
            }

            // Only lobbies whose "tag" data is exactly "none" are requested.
            query = query.WithKeyValue("tag", "none");
            Lobby[] lobbies = await query.RequestAsync();
            // A null result changes nothing. In particular no lobby is counted as missing, because
            // ProcessSnapshot never runs for it.
            if (lobbies == null)
            {
                return;
            }

            lastSuccessfulBackgroundQueryTime = Time.unscaledTime;
            // The array is handed to ProcessSnapshot while the UI still exists. Both run on the
            // continuation of the await.
            ProcessSnapshot(manager, lobbies);
        }
        catch (Exception ex)
        {
            Plugin.LogWarning("Background lobby query failed: " + ex.Message);
        }
        finally
        {
            // Runs after success, a null result or an exception, so a failed query never blocks
            // future queries or probes.
            queryRunning = false;
        }
    }

    /// <summary>
    /// Folds a lobby array into States right away through the authoritative host path. LastSeenTime
    /// and miss counts are not touched, because only background snapshots maintain those. Zero ids
    /// are skipped.
    /// </summary>
    internal static void ObserveVanillaLobbyList(Lobby[] lobbies)
    {
        if (lobbies == null)
        {
            return;
        }

        float now = Time.unscaledTime;
        vanillaUiSettlingUntil = now + VanillaUiSettleDelay;
        VanillaLobbyIds.Clear();

        for (int i = 0; i < lobbies.Length; i++)
        {
            Lobby lobby = lobbies[i];
            ulong lobbyId = lobby.Id.Value;
            if (lobbyId == 0)
            {
                continue;
            }

            VanillaLobbyIds.Add(lobbyId);

            // Refresh only the cached lobby metadata.
            try
            {
                // Asks Steam to re-request this lobby's metadata. The answer arrives later, so the
                // values read below may still be the cached ones; failures are ignored.
                lobby.Refresh();
            }
            catch
            {
            }

            if (!States.TryGetValue(lobbyId, out LobbyState state))
            {
                state = new LobbyState { LobbyId = lobbyId };
                States.Add(lobbyId, state);
            }

            // Validity fields are captured before evaluation so a result that suddenly reads valid
            // can be reverted below.
            bool wasInvalid = state.Invalid;
            string previousReason = state.Reason;
            float previousInvalidSince = state.InvalidSince;
            bool wasRemoved = state.Removed;

            state.Lobby = lobby;
            state.Name = SafeLobbyName(lobby);
            ObservePublicLobbyState(state, lobby, now);
            // The authoritative flag lets vanilla's data set "Unavailable" and refresh the owner.
            // UpdateHostInfo still leaves probe-confirmed hosts untouched.
            UpdateHostInfo(lobby, state, true);
            EvaluateLobby(lobby, state);
            // Runs after evaluation, so a blocked host's lobby is never left marked for removal.
            ApplyBlockedHostProtection(state);

            // Vanilla's refresh sets the Join button interactable. Unlike the
            // background path, preserve the rejection we already know locally.
            if (wasInvalid && !state.Invalid)
            {
                // Restoring InvalidSince keeps the removal countdown running from the original
                // rejection. For example, a lobby marked "No longer returned by Steam" at t=100
                // with the default delay is still removed at t=130 even if this refresh reported
                // it valid.
                state.Invalid = true;
                state.Reason = previousReason;
                state.InvalidSince = previousInvalidSince;
                state.Removed = wasRemoved;
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo($"Vanilla refresh preserved invalid state for lobby {lobbyId}: {previousReason}");
                }
            }
            else if (state.Invalid && (!wasInvalid || previousReason != state.Reason))
            {
                // Logged only when the lobby just became invalid or its reason changed, not on
                // every vanilla refresh.
                Plugin.LogInfo($"Marked visible lobby {lobbyId} invalid immediately: {state.Reason}");
            }
        }
    }

    /// <summary>
    /// Reads vanilla's private currentLobbyList through reflection. Returns null when there is no
    /// manager, the field is missing, reading it throws, or it holds something other than a Lobby
    /// array.
    /// </summary>
    private static Lobby[] GetCurrentLobbyList(SteamLobbyManager manager)
    {
        if (manager == null)
        {
            return null;
        }

        if (CurrentLobbyListField == null)
        {
            if (!loggedMissingCurrentLobbyListField)
            {
                loggedMissingCurrentLobbyListField = true;
                // Logged only once per session; Shutdown resets the flag.
                Plugin.LogWarning("SteamLobbyManager.currentLobbyList field was not found at runtime.");
            }

            return null;
        }

        try
        {
            return CurrentLobbyListField.GetValue(manager) as Lobby[];
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo("Could not read SteamLobbyManager.currentLobbyList: " + ex.Message);
            }

            return null;
        }
    }

    /// <summary>
    /// Every 0.25 s merges vanilla's currentLobbyList into States: creates missing records, tracks
    /// member counts, and refreshes host data unless a probe already confirmed the host. Clearing
    /// AppliedHostName and VisualStateInitialized on a change makes the next UpdateSlot for that
    /// row redraw the label and colours.
    /// </summary>
    private static void RefreshHostInfoFromCurrentLobbyList(SteamLobbyManager manager)
    {
        if (manager == null || Time.unscaledTime < nextCurrentLobbyOwnerScanTime)
        {
            return;
        }

        nextCurrentLobbyOwnerScanTime = Time.unscaledTime + CurrentLobbyOwnerScanInterval;

        // currentLobbyList is vanilla's host presentation source.
        // We only refresh metadata here; we never call CheckIfPlayerIsStillInLobby.
        Lobby[] owners = GetCurrentLobbyList(manager);
        // An empty or unreadable list leaves all states as they are.
        if (owners == null || owners.Length == 0)
        {
            return;
        }

        int resolved = 0;
        int changed = 0;
        for (int i = 0; i < owners.Length; i++)
        {
            Lobby lobby = owners[i];
            ulong lobbyId = lobby.Id.Value;
            if (lobbyId == 0)
            {
                continue;
            }

            if (!States.TryGetValue(lobbyId, out LobbyState state))
            {
                // Lobbies that only vanilla lists still get a record here, with their name, so
                // host data has somewhere to live. Validity is not evaluated on this path.
                state = new LobbyState
                {
                    LobbyId = lobbyId,
                    Lobby = lobby,
                    Name = SafeLobbyName(lobby)
                };
                States.Add(lobbyId, state);
            }

            // Tracks member counts here too, so a hovered inspect icon can queue a probe when the
            // count changes.
            ObservePublicLobbyState(state, lobby, Time.unscaledTime);
            ulong previousSteamId = state.HostSteamId;
            string previousName = state.HostName;
            bool previousFriend = state.HostIsFriend;
            bool previousBlocked = state.HostIsBlocked;

            // A direct lobby-member probe is generally an authoritative host identity
            // source. Do not let a later currentLobbyList refresh replace it with
            // Lobby.Owner. This is especially important for Steam users whose profiles
            // are not known to this client yet.
            if (!state.HostConfirmedByProbe)
            {
                UpdateHostInfo(lobby, state, true);
            }

            // "Unknown" and "Unavailable" are placeholders and are not counted as resolved names
            // in the log.
            if (!string.IsNullOrWhiteSpace(state.HostName) &&
                state.HostName != "Unknown" &&
                state.HostName != "Unavailable")
            {
                resolved++;
            }

            if (previousSteamId != state.HostSteamId ||
                previousName != state.HostName ||
                previousFriend != state.HostIsFriend ||
                previousBlocked != state.HostIsBlocked)
            {
                changed++;
                state.AppliedHostName = null;
                state.VisualStateInitialized = false;
            }
        }

        if (Plugin.LoggingEnabled && changed > 0)
        {
            Plugin.LogInfo(
                $"currentLobbyList host refresh: resolved={resolved}/" +
                $"{owners.Length}, changed={changed}.");
        }
    }

    /// <summary>
    /// Sorts confirmed friend names case-insensitively and joins them with commas. For example
    /// {"bob", "Alice"} gives "Alice, bob". Returns "" for a null state or no friends, so "no
    /// friends" is a single comparable value.
    /// </summary>
    private static string GetFriendsDisplayValue(LobbyState state)
    {
        if (state == null || state.FriendsInLobby.Count == 0)
        {
            return "";
        }

        List<string> names = FriendDisplayNamesScratch;
        names.Clear();
        foreach (string name in state.FriendsInLobby.Values)
        {
            names.Add(name);
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", names);
    }

    /// <summary>
    /// Every 0.5 s rebuilds each lobby's friend list from Steam presence. A friend counts for a
    /// lobby only if their game info points at a known lobby id, they are not advertising a probe
    /// for it, and the same lobby has held for the confirmation time. Blocked users are used only
    /// to confirm a blocked probe-confirmed host. Rows are redrawn only where the joined friend
    /// text changed.
    /// </summary>
    private static void RefreshKnownHostInfoFromSteamPresence()
    {
        if (Time.unscaledTime < nextFriendPresenceScanTime)
        {
            return;
        }

        nextFriendPresenceScanTime = Time.unscaledTime + FriendPresenceScanInterval;

        // Snapshot the last friend presentation. Scanning friends every ~0.5s is a
        // periodic reconciliation pass, not indefinite per-lobby probing.
        Dictionary<ulong, string> previousFriendDisplays =
            PreviousFriendDisplaysScratch;
        previousFriendDisplays.Clear();
        foreach (KeyValuePair<ulong, LobbyState> pair in States)
        {
            if (pair.Value != null)
            {
                // The key is state.LobbyId, which equals the dictionary key, so the lookup after
                // the scan finds the same entry.
                previousFriendDisplays[pair.Value.LobbyId] = GetFriendsDisplayValue(pair.Value);
                // Lists are emptied before the rebuild, so a friend who left a lobby drops out
                // simply by not being added again.
                pair.Value.FriendsInLobby.Clear();
            }
        }

        int friendMembers = 0;
        int ignoredProbeFriends = 0;
        int blockedHosts = 0;
        float now = Time.unscaledTime;
        FriendPresenceSeenScratch.Clear();

        try
        {
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                if (!TryGetPresenceLobbyId(friend, out ulong lobbyId))
                {
                    continue;
                }

                ulong steamId = friend.Id.Value;
                if (steamId == 0)
                {
                    continue;
                }
                // Marked as seen before any filtering, so a friend still present keeps their
                // debounce entry through the purge below.
                FriendPresenceSeenScratch.Add(steamId);

                if (IsFriendAdvertisingProbeForLobby(friend, lobbyId))
                {
                    // This is explicit temporary presence from one of our own probes.
                    // Never infer host or membership from a merely matching lobby id.
                    RemoveFriendPresenceCandidate(steamId);
                    ignoredProbeFriends++;
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo(
                            $"Ignored Steam friend '{friend.Name}' " +
                            $"in lobby {lobbyId}: their Lobby Filter " +
                            "probe flag matches this lobby.");
                    }
                    continue;
                }

                if (!States.TryGetValue(lobbyId, out LobbyState state) ||
                    state == null)
                {
                    // Friend is in a lobby this client doesn't know about. Dropping the candidate
                    // means a later appearance in a known lobby starts a fresh debounce.
                    RemoveFriendPresenceCandidate(steamId);
                    continue;
                }

                // The first sighting only records the candidate. With scans every 0.5 s and a 0.75
                // s hold, a friend first seen at t=0 fails at t=0.5 and is shown from the scan at
                // t=1.0.
                if (!ConfirmFriendPresence(steamId, lobbyId, now))
                {
                    continue;
                }

                string friendName = friend.Name ?? "";
                // Blank or placeholder persona names are shown as "Steam <id>" instead.
                string displayName = IsUsefulPersonaName(friendName)
                    ? friendName.Trim()
                    : $"Steam {steamId}";
                state.FriendsInLobby[steamId] = displayName;
                friendMembers++;

                // A direct probe is more reliable than Steam's Friend.Relationship,
                // which can temporarily be None for newly discovered friends.
                if (state.HostConfirmedByProbe &&
                    state.HostSteamId != 0 &&
                    steamId == state.HostSteamId &&
                    !state.HostIsFriend)
                {
                    state.HostIsFriend = true;
                    state.VisualStateInitialized = false;
                    // HostIsFriend is only ever promoted here, never cleared. The host-info paths
                    // and persona results recompute it from Steam's relationship.
                    uiScanRequested = true;
                }
            }
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo("Steam friend presence scan failed: " + ex.Message);
            }
        }

        // Non-friends will no longer be returned by GetFriends. Their short
        // anti-glitch hold must be cancellable rather than living for the session.
        PurgeUnseenFriendPresenceCandidates();

        try
        {
            // A blocked user only changes state when they are in a lobby whose probe-confirmed
            // host id is theirs. A blocked non-host member changes nothing.
            foreach (Friend blocked in SteamFriends.GetBlocked())
            {
                if (!TryGetPresenceLobbyId(blocked, out ulong lobbyId) ||
                    !States.TryGetValue(lobbyId, out LobbyState state) ||
                    state == null)
                {
                    continue;
                }

                ulong blockedId = blocked.Id.Value;
                if (state.HostConfirmedByProbe &&
                    state.HostSteamId != 0 &&
                    blockedId != 0 &&
                    blockedId == state.HostSteamId)
                {
                    state.HostIsBlocked = true;
                    // A blocked friend keeps both flags. FriendHighlightEnabled and UpdateSlot let
                    // the block win, so such a lobby is never highlighted green.
                    if (blocked.Relationship == Relationship.IgnoredFriend)
                    {
                        state.HostIsFriend = true;
                    }

                    state.VisualStateInitialized = false;
                    uiScanRequested = true;
                    localSearchDirty = true;
                    blockedHosts++;
                }
            }
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo("Steam blocked-user presence scan failed: " + ex.Message);
            }
        }

        int changedFriendDisplays = 0;
        foreach (KeyValuePair<ulong, LobbyState> pair in States)
        {
            LobbyState state = pair.Value;
            if (state == null)
            {
                continue;
            }

            string previous = "";
            previousFriendDisplays.TryGetValue(state.LobbyId, out previous);
            string current = GetFriendsDisplayValue(state);

            // Comparing the joined text means only an actual change of names redraws the row, not
            // a rebuild that produced the same list.
            if (previous != current)
            {
                changedFriendDisplays++;
                state.AppliedFriendsText = null;
                state.AppliedShowFriends = false;
                state.VisualStateInitialized = false;
                if (state.Slot != null)
                {
                    // Rows without a slot pick up the new text the next time UpdateSlot runs for
                    // them.
                    UpdateFriendsDisplay(state);
                }
            }
        }

        // A changed friend list can change which rows the Friends filter shows, so a rescan and a
        // filter pass are requested.
        if (changedFriendDisplays > 0)
        {
            uiScanRequested = true;
            localSearchDirty = true;
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Friend lists updated for {changedFriendDisplays} " +
                    $"lobby/lobbies; detectedMembers={friendMembers}, " +
                    $"ignoredProbeFriends={ignoredProbeFriends}, " +
                    $"blockedHosts={blockedHosts}.");
            }
        }
    }

    /// <summary>
    /// Writes empty values to both probe keys, which removes them from this user's Steam rich
    /// presence. advertisedProbeLobbyId is reset even when the Steam calls throw.
    /// </summary>
    internal static void ClearLocalProbePresence()
    {
        try
        {
            SteamFriends.SetRichPresence(ProbePresenceFlagKey, "");
            SteamFriends.SetRichPresence(ProbePresenceLobbyKey, "");
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    "Could not clear Lobby Filter probe rich presence: " +
                    ex.Message);
            }
        }

        advertisedProbeLobbyId = 0;
    }

    /// <summary>
    /// An id of 0 means "stop advertising" and clears both keys. Otherwise the lobby key is set,
    /// then the flag. The Steam return values are only logged, and the id is recorded as advertised
    /// either way.
    /// </summary>
    private static void AdvertiseLocalProbePresence(ulong lobbyId)
    {
        if (lobbyId == 0)
        {
            ClearLocalProbePresence();
            return;
        }

        try
        {
            bool lobbySet = SteamFriends.SetRichPresence(
                ProbePresenceLobbyKey,
                lobbyId.ToString());
            bool flagSet = SteamFriends.SetRichPresence(
                ProbePresenceFlagKey,
                "1");
            advertisedProbeLobbyId = lobbyId;

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    "Advertising Lobby Filter probe for Steam lobby " +
                    $"{lobbyId}; lobbyKeySet={lobbySet}, " +
                    $"flagSet={flagSet}.");
            }
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                "Could not advertise Lobby Filter probe for lobby " +
                $"{lobbyId}: {ex.Message}");
        }
    }

    /// <summary>
    /// True only when the user's flag reads exactly "1" after trimming and the lobby key parses to
    /// this lobby id. For example, flag "1" with lobby "456" while they sit in lobby 123 is false,
    /// so they count as a real member of 123. Any exception also returns false.
    /// </summary>
    private static bool IsFriendAdvertisingProbeForLobby(
        Friend friend,
        ulong lobbyId)
    {
        if (lobbyId == 0 || friend.Id.Value == 0)
        {
            return false;
        }

        try
        {
            string flag = (friend.GetRichPresence(ProbePresenceFlagKey) ?? "")
                .Trim();
            if (!string.Equals(flag, "1", StringComparison.Ordinal))
            {
                return false;
            }

            string adLobby = (friend.GetRichPresence(ProbePresenceLobbyKey) ?? "")
                .Trim();
            return ulong.TryParse(adLobby, out ulong parsedLobby) &&
                   parsedLobby == lobbyId;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true once a friend has stayed in the same lobby for
    /// FriendPresenceConfirmationSeconds. A move resets the timer. For example, seen in lobby A at
    /// 10.0, then in lobby B at 10.5, B is confirmed at the first scan at or after 11.25.
    /// </summary>
    private static bool ConfirmFriendPresence(
        ulong steamId,
        ulong lobbyId,
        float now)
    {
        if (steamId == 0 || lobbyId == 0)
        {
            return false;
        }

        FriendPresenceSeenScratch.Add(steamId);

        if (!FriendPresenceCandidateLobby.TryGetValue(
                steamId,
                out ulong candidateLobby) ||
            candidateLobby != lobbyId ||
            !FriendPresenceCandidateSince.TryGetValue(
                steamId,
                out float candidateSince))
        {
            // A new or changed sighting starts the hold at this scan's time and is not shown yet.
            FriendPresenceCandidateLobby[steamId] = lobbyId;
            FriendPresenceCandidateSince[steamId] = now;
            return false;
        }

        // Ensure the anti-glitch debounce actually runs. Once satisfied, the cached
        // state remains edge-updated rather than requiring recurring presence work.
        return now - candidateSince >= FriendPresenceConfirmationSeconds;
    }

    private static void RemoveFriendPresenceCandidate(ulong steamId)
    {
        if (steamId == 0)
        {
            return;
        }

        FriendPresenceCandidateLobby.Remove(steamId);
        FriendPresenceCandidateSince.Remove(steamId);
    }

    /// <summary>
    /// Ids are collected first because removing entries from a Dictionary while enumerating it
    /// would invalidate the enumerator.
    /// </summary>
    private static void PurgeUnseenFriendPresenceCandidates()
    {
        FriendPresenceRemoveScratch.Clear();
        foreach (KeyValuePair<ulong, ulong> pair in FriendPresenceCandidateLobby)
        {
            if (!FriendPresenceSeenScratch.Contains(pair.Key))
            {
                FriendPresenceRemoveScratch.Add(pair.Key);
            }
        }

        for (int i = 0; i < FriendPresenceRemoveScratch.Count; i++)
        {
            RemoveFriendPresenceCandidate(
                FriendPresenceRemoveScratch[i]);
        }
    }

    /// <summary>
    /// Reads the lobby id from the user's current game info. Returns false when they have no game
    /// info, no lobby, a zero id, or the read throws.
    /// </summary>
    private static bool TryGetPresenceLobbyId(Friend friend, out ulong lobbyId)
    {
        lobbyId = 0;
        try
        {
            Friend.FriendGameInfo? game = friend.GameInfo;
            if (!game.HasValue)
            {
                return false;
            }

            Lobby? lobby = game.Value.Lobby;
            if (!lobby.HasValue)
            {
                return false;
            }

            lobbyId = lobby.Value.Id.Value;
            return lobbyId != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects blank names and the three placeholders "Unknown", "Unavailable" and "[unknown]",
    /// compared case-insensitively after trimming. For example "  unknown " is not useful.
    /// </summary>
    private static bool IsUsefulPersonaName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string trimmed = name.Trim();
        return !trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.Equals("Unavailable", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.Equals("[unknown]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Merges one host observation into a state and returns true if id, name, friend or blocked
    /// state changed. Only the source "Steam lobby probe" can set HostConfirmedByProbe. After that,
    /// an observation with a different non-zero id changes neither the id nor the name and flags.
    /// For example, a host confirmed as 111 stays 111 with its flags if a later observation reports
    /// 222.
    /// </summary>
    private static bool ApplyKnownHostIdentity(
        LobbyState state,
        Friend user,
        bool isFriend,
        bool isBlocked,
        string source)
    {
        if (state == null)
        {
            return false;
        }

        ulong previousSteamId = state.HostSteamId;
        string previousName = state.HostName;
        bool previousFriend = state.HostIsFriend;
        bool previousBlocked = state.HostIsBlocked;

        ulong steamId = user.Id.Value;
        string name = user.Name ?? "";
        // A direct lobby-presence probe is stronger than Lobby.Owner/friend presence.
        // Once it has supplied a concrete member/owner id, do not let partial persona
        // data from another source overwrite that id or its friend/block state.
        if (string.Equals(source, "Steam lobby probe", StringComparison.Ordinal) &&
            steamId != 0)
        {
            // A direct probe remains authoritative for this lobby after it has
            // observed a concrete lobby member/owner id. Temporary persona lookup
            // failures in retry scans must not downgrade the host to "Unknown".
            if (!state.HostConfirmedByProbe ||
                state.HostSteamId == 0 ||
                state.HostSteamId == steamId)
            {
                state.HostSteamId = steamId;
                state.HostConfirmedByProbe = true;
            }
        }
        else if (!state.HostConfirmedByProbe && steamId != 0)
        {
            // Non-probe sources may replace the id only while no probe has confirmed one.
            state.HostSteamId = steamId;
        }

        if (IsUsefulPersonaName(name))
        {
            if (!state.HostConfirmedByProbe || steamId == 0 ||
                steamId == state.HostSteamId)
            {
                state.HostName = name.Trim();
            }
        }
        else if (!IsUsefulPersonaName(state.HostName))
        {
            // The placeholder depends on whether any id is known: no id gives "Unavailable", an id
            // without a usable name gives "Unknown". A previously known real name is kept.
            state.HostName = state.HostSteamId == 0 ? "Unavailable" : "Unknown";
        }

        if (!state.HostConfirmedByProbe || steamId == 0 ||
            steamId == state.HostSteamId)
        {
            state.HostIsFriend = isFriend;
            state.HostIsBlocked = isBlocked;
        }

        bool changed =
            previousSteamId != state.HostSteamId ||
            previousName != state.HostName ||
            previousFriend != state.HostIsFriend ||
            previousBlocked != state.HostIsBlocked;

        if (!changed)
        {
            return false;
        }

        // Presentation is derived from host state. Invalidate the fingerprint even
        // when the lobby snapshot has not changed, then request a UI reconciliation.
        state.AppliedHostName = null;
        state.VisualStateInitialized = false;
        uiScanRequested = true;
        localSearchDirty = true;

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo(
                $"Host matched by {source} for lobby {state.LobbyId}: " +
                $"'{state.HostName}' ({state.HostSteamId}), " +
                $"friend={state.HostIsFriend}, blocked={state.HostIsBlocked}.");
        }

        return true;
    }

    /// <summary>
    /// Stops probing until Shutdown resets the flag, and drops pending requests. A probe that is
    /// already running is left to finish.
    /// </summary>
    internal static void DisableLobbyProbing()
    {
        lobbyProbingDisabled = true;
        LobbyProbeQueue.Clear();
        LobbyProbeQueuedIds.Clear();
    }

    /// <summary>
    /// Records when a lobby was first detected (used for the 30-second follow-up) and watches its
    /// public member count. A count change queues a probe only when minimized exposure is off and
    /// the row's inspect icon is currently hovered.
    /// </summary>
    private static void ObservePublicLobbyState(
        LobbyState state,
        Lobby lobby,
        float now)
    {
        if (state == null || state.LobbyId == 0)
        {
            return;
        }

        if (state.FirstDetectedTime < 0f)
        {
            state.FirstDetectedTime = now;
        }

        int memberCount = lobby.MemberCount;
        // The first observation only stores a baseline; it never queues a probe.
        if (state.LastObservedPublicMemberCount == int.MinValue)
        {
            state.LastObservedPublicMemberCount = memberCount;
            return;
        }

        if (memberCount == state.LastObservedPublicMemberCount)
        {
            return;
        }

        int previous = state.LastObservedPublicMemberCount;

        // Ignore our own delayed 2 -> 1 leave notification if it happens while
        // this lobby's probe is still running.
        if (lobbyProbeRunning && activeProbeLobbyId == state.LobbyId)
        {
            // The count is not stored while this lobby is being probed. For example, with a
            // baseline of 1, our probe briefly makes it 2 and then 1 again, so the count
            // afterwards matches the baseline and triggers nothing.
            return;
        }

        // Stored before the exposure and hover checks, so the same change is not reported again on
        // the next observation.
        state.LastObservedPublicMemberCount = memberCount;

        // Minimized probe exposure never creates extra probe joins.
        if (Plugin.MinimizeProbeExposureEnabled)
        {
            return;
        }

        LobbyInspectHover hover = state.CachedInspectHover;
        if (hover == null || !hover.IsHovered)
        {
            return;
        }

        QueueLobbyProbe(
            state,
            "Inspect hovered and player count changed " +
            $"{previous} -> {memberCount}");
    }

    /// <summary>
    /// Chooses the log label for a starting probe and sets the one-shot lifecycle flags. The
    /// initial probe is tested first; the 30-second flag is set only if its conditions still hold
    /// when the probe actually starts. Anything else is labelled as a hovered-inspect refresh.
    /// </summary>
    private static string MarkProbeLifecycleStarted(LobbyState state)
    {
        if (state == null)
        {
            return "unknown";
        }

        float now = Time.unscaledTime;
        if (!state.InitialProbeStarted)
        {
            state.InitialProbeStarted = true;
            return "initial detection";
        }

        if (!Plugin.MinimizeProbeExposureEnabled &&
            !state.ThirtySecondProbeStarted &&
            state.FirstDetectedTime >= 0f &&
            now - state.FirstDetectedTime >= ThirtySecondFollowupProbeDelay)
        {
            state.ThirtySecondProbeStarted = true;
            return "30-second follow-up";
        }

        return "hovered Inspect player-count refresh";
    }

    /// <summary>
    /// Every 0.25 s walks all states and queues an initial probe for each eligible lobby not yet
    /// probed, plus the single follow-up for lobbies known for 30 s. InitialProbeStarted is set
    /// only when a probe starts, so a lobby stays "initial" while waiting, and repeat attempts are
    /// rejected by LobbyProbeQueuedIds.
    /// </summary>
    private static void QueueEligibleLobbyProbes()
    {
        if (lobbyProbingDisabled)
        {
            return;
        }

        float now = Time.unscaledTime;
        if (now < nextProbeQueueScanTime)
        {
            return;
        }

        nextProbeQueueScanTime = now + ProbeQueueScanInterval;

        foreach (KeyValuePair<ulong, LobbyState> pair in States)
        {
            LobbyState state = pair.Value;
            if (!IsLobbyProbeEligible(state))
            {
                continue;
            }

            if (!state.InitialProbeStarted)
            {
                QueueLobbyProbe(state, "initial detection");
                continue;
            }

            // One-time +30s repair. No repeating schedule and no count-based retry.
            if (!Plugin.MinimizeProbeExposureEnabled &&
                !state.ThirtySecondProbeStarted &&
                state.FirstDetectedTime >= 0f &&
                now - state.FirstDetectedTime >= ThirtySecondFollowupProbeDelay)
            {
                QueueLobbyProbe(state, "30-second follow-up");
            }
        }
    }

    private static void QueueLobbyProbe(LobbyState state, string reason)
    {
        // Rejects a request when probing is off, the lobby is invalid or removed, it is already
        // queued, or it is the lobby being probed right now.
        if (lobbyProbingDisabled ||
            !IsLobbyProbeEligible(state) ||
            LobbyProbeQueuedIds.Contains(state.LobbyId) ||
            (lobbyProbeRunning && activeProbeLobbyId == state.LobbyId))
        {
            return;
        }

        LobbyProbeQueue.Enqueue(state.LobbyId);
        LobbyProbeQueuedIds.Add(state.LobbyId);

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo(
                $"Queued Steam lobby probe for {state.LobbyId} " +
                $"('{state.Name}'): {reason}.");
        }
    }

    /// <summary>
    /// Invalid and removed lobbies are never probed, and neither are null states or zero ids.
    /// </summary>
    private static bool IsLobbyProbeEligible(LobbyState state)
    {
        if (state == null || state.LobbyId == 0 || state.Invalid || state.Removed)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks for the backing field of SteamMatchmaking.OnLobbyEntered by its exact name first.
    /// Failing that, it takes the first static field whose name contains "LobbyEntered" in any
    /// case. Reflection does not guarantee the order of GetFields, so with several matches the
    /// choice is not fixed.
    /// </summary>
    private static FieldInfo FindSteamLobbyEnteredEventField()
    {
        FieldInfo onLobbyEntered = AccessTools.Field(typeof(SteamMatchmaking), "OnLobbyEntered");
        if (onLobbyEntered != null)
        {
            return onLobbyEntered;
        }

        // Be tolerant if the static event backing field's generated name changes.
        FieldInfo[] fields = typeof(SteamMatchmaking).GetFields(
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            if (field != null &&
                field.Name.IndexOf("LobbyEntered", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Treats a handler as base game when either its method's declaring type or its target object's
    /// type lives in the assembly that defines GameNetworkManager. Failures reading either property
    /// simply fall through to the next check.
    /// </summary>
    private static bool IsBaseGameLobbyEnteredHandler(Delegate handler)
    {
        if (handler == null)
        {
            return false;
        }

        Assembly baseGameAssembly = typeof(GameNetworkManager).Assembly;
        try
        {
            MethodInfo method = handler.Method;
            if (method != null && method.DeclaringType != null &&
                method.DeclaringType.Assembly == baseGameAssembly)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            object target = handler.Target;
            if (target != null && target.GetType().Assembly == baseGameAssembly)
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Removes every base-game handler from the event's backing field and remembers them for
    /// restoration. Returns true when the probe may proceed, either because nothing needed
    /// suppressing or because suppression succeeded. On a missing field or any exception it
    /// disables probing and returns false.
    /// </summary>
    private static bool TrySuppressBaseGameLobbyEnteredHandlers()
    {
        // Cleared first so handlers left over from an earlier call are never added back twice.
        SuppressedBaseGameLobbyEnteredHandlers.Clear();

        if (SteamLobbyEnteredEventField == null)
        {
            Plugin.LogWarning(
                "Could not find SteamMatchmaking.OnLobbyEntered's backing field. " +
                "Lobby probing has been disabled for safety.");
            DisableLobbyProbing();
            return false;
        }

        try
        {
            // Only base-game OnLobbyEntered subscribers are removed. All other
            // lobby events intentionally remain subscribed.
            Delegate current =
                SteamLobbyEnteredEventField.GetValue(null) as Delegate;
            if (current == null)
            {
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo(
                        "SteamMatchmaking.OnLobbyEntered has no subscribers; " +
                        "no suppression is required for this probe.");
                }

                return true;
            }

            Delegate remaining = current;
            Delegate[] handlers = current.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                Delegate handler = handlers[i];
                if (!IsBaseGameLobbyEnteredHandler(handler))
                {
                    continue;
                }

                // Delegate.Remove takes out the last occurrence of the handler in the chain, one
                // handler at a time.
                remaining = Delegate.Remove(remaining, handler);
                SuppressedBaseGameLobbyEnteredHandlers.Add(handler);
            }

            if (SuppressedBaseGameLobbyEnteredHandlers.Count == 0)
            {
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo(
                        "SteamMatchmaking.OnLobbyEntered has subscribers, but " +
                        "none from Assembly-CSharp; no base-game suppression is " +
                        "required for this probe.");
                }

                return true;
            }

            // The field is written only when at least one handler was removed; otherwise the
            // original delegate stays in place untouched.
            SteamLobbyEnteredEventField.SetValue(null, remaining);
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Temporarily suppressed {SuppressedBaseGameLobbyEnteredHandlers.Count} " +
                    "base-game OnLobbyEntered handler(s) for probe.");
            }

            return true;
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                "Could not suppress Steam lobby-enter subscribers: " + ex.Message +
                ". Lobby probing has been disabled.");
            SuppressedBaseGameLobbyEnteredHandlers.Clear();
            DisableLobbyProbing();
            return false;
        }
    }

    /// <summary>
    /// Adds each suppressed handler back unless the current chain already contains it, for example
    /// because it was subscribed again during the probe. Restored handlers are appended at the end
    /// of the chain. The list is cleared in finally, so the same handlers are never restored twice.
    /// </summary>
    private static void RestoreBaseGameLobbyEnteredHandlers()
    {
        if (SuppressedBaseGameLobbyEnteredHandlers.Count == 0)
        {
            return;
        }

        // Without the field nothing can be restored; the list is just emptied.
        if (SteamLobbyEnteredEventField == null)
        {
            SuppressedBaseGameLobbyEnteredHandlers.Clear();
            return;
        }

        try
        {
            Delegate current =
                SteamLobbyEnteredEventField.GetValue(null) as Delegate;
            for (int i = 0;
                 i < SuppressedBaseGameLobbyEnteredHandlers.Count;
                 i++)
            {
                Delegate handler = SuppressedBaseGameLobbyEnteredHandlers[i];
                bool alreadyPresent = false;

                if (current != null)
                {
                    Delegate[] handlers = current.GetInvocationList();
                    for (int j = 0; j < handlers.Length; j++)
                    {
                        // Delegate equality compares both target and method, so only the same
                        // subscription counts as already present.
                        if (handlers[j] == handler)
                        {
                            alreadyPresent = true;
                            break;
                        }
                    }
                }

                if (!alreadyPresent)
                {
                    current = Delegate.Combine(current, handler);
                }
            }

            SteamLobbyEnteredEventField.SetValue(null, current);
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Restored {SuppressedBaseGameLobbyEnteredHandlers.Count} " +
                    "base-game OnLobbyEntered handler(s) after probe.");
            }
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                "Could not restore Steam lobby-enter subscribers: " + ex.Message);
        }
        finally
        {
            SuppressedBaseGameLobbyEnteredHandlers.Clear();
        }
    }

    /// <summary>
    /// Starts at most one probe. It waits while probing is off, a probe or query is running,
    /// vanilla is loading lobby data, a round exists, or this client is hosting. Stale queue
    /// entries whose lobby became ineligible are discarded until an eligible one is found.
    /// </summary>
    private static void TryStartNextLobbyProbe()
    {
        if (lobbyProbingDisabled || lobbyProbeRunning || queryRunning)
        {
            return;
        }

        // Never probe while vanilla lobby data is loading or while a local
        // lobby/session is already active. The queue below retains the request.
        GameNetworkManager manager = GameNetworkManager.Instance;
        if (manager == null || manager.waitingForLobbyDataRefresh)
        {
            return;
        }

        if (StartOfRound.Instance != null || manager.isHostingGame)
        {
            return;
        }

        while (LobbyProbeQueue.Count > 0)
        {
            ulong nextLobbyId = LobbyProbeQueue.Dequeue();
            LobbyProbeQueuedIds.Remove(nextLobbyId);

            if (States.TryGetValue(nextLobbyId, out LobbyState state) &&
                IsLobbyProbeEligible(state))
            {
                // ProbeLobbyOnce sets lobbyProbeRunning before its first await, so returning here
                // guarantees no second probe starts this frame.
                ProbeLobbyOnce(state);
                return;
            }
        }
    }

    /// <summary>
    /// Maps the join results that mean the lobby cannot be joined to a readable reason. Every other
    /// non-success result returns false, so that probe failure leaves validity alone.
    /// </summary>
    private static bool TryGetDefinitiveProbeFailureReason(
        RoomEnter result,
        out string reason)
    {
        switch (result)
        {
            case RoomEnter.DoesntExist:
                reason = "Steam reports lobby no longer exists";
                return true;
            case RoomEnter.NotAllowed:
                reason = "Steam reports lobby is not joinable";
                return true;
            case RoomEnter.Full:
                reason = "Lobby is full (confirmed by Steam)";
                return true;
            case RoomEnter.Banned:
                reason = "Steam denied join: banned from lobby";
                return true;
            case RoomEnter.Limited:
                reason = "Steam denied join: limited";
                return true;
            case RoomEnter.ClanDisabled:
                reason = "Steam denied join: clan disabled";
                return true;
            case RoomEnter.CommunityBan:
                reason = "Steam denied join: community ban";
                return true;
            case RoomEnter.MemberBlockedYou:
                reason = "Steam denied join: lobby member blocked you";
                return true;
            case RoomEnter.YouBlockedMember:
                reason = "Steam denied join: blocked lobby member";
                return true;
            default:
                reason = null;
                return false;
        }
    }

    /// <summary>
    /// Records a definitive probe rejection and marks the lobby invalid. EvaluateLobby reapplies
    /// ProbeJoinRejected on every later evaluation, and IsLobbyProbeEligible refuses invalid
    /// lobbies, so the rejection holds until States is cleared. A blocked host's row is still kept
    /// visible.
    /// </summary>
    private static void ApplyDefinitiveProbeFailure(
        ulong lobbyId,
        RoomEnter result)
    {
        if (!TryGetDefinitiveProbeFailureReason(result, out string failureReason))
        {
            return;
        }

        if (!States.TryGetValue(lobbyId, out LobbyState state) || state == null)
        {
            return;
        }

        state.ProbeJoinRejected = true;
        state.ProbeJoinRejectReason = failureReason;
        SetInvalid(state, failureReason);
        // A confirmed host block always wins over the probe's retroactive failure.
        ApplyBlockedHostProtection(state);
        uiScanRequested = true;

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo(
                $"Steam probe confirmed lobby {lobbyId} unjoinable: " +
                $"{failureReason}.");
        }
    }

    /// <summary>
    /// Returns rich text for the tooltip. There are three placeholder cases: no state, members not
    /// yet known, and a probe that found no real members. Otherwise the host is listed first and
    /// tagged. A zero-width space after each opening angle bracket keeps markup in a member's name
    /// from being parsed.
    /// </summary>
    internal static string GetLobbyInspectText(ulong lobbyId)
    {
        if (lobbyId == 0 ||
            !States.TryGetValue(lobbyId, out LobbyState state) ||
            state == null)
        {
            return
                "<color=#D8661A>> MEMBERS</color>" +
                Environment.NewLine +
                "<color=#A9A39B>UNAVAILABLE</color>";
        }

        // The accent is the row's original name colour as hex. For example the default orange (1,
        // 0.397, 0) becomes "FF6500".
        string accent = ColorUtility.ToHtmlStringRGB(
            GetNormalLobbyAccentColor(state));

        if (!state.MembersKnown)
        {
            return
                $"<color=#{accent}>> MEMBERS</color>" +
                Environment.NewLine +
                "<color=#A9A39B>WAITING FOR PROBE...</color>";
        }

        // A new list per call, since only the built string leaves this method.
        var sortedMembers = new List<KeyValuePair<ulong, string>>();

        PopulateSortedLobbyMembers(state, sortedMembers);

        var builder = new System.Text.StringBuilder();
        builder.Append("<color=#");
        builder.Append(accent);
        builder.Append(">> MEMBERS [");
        builder.Append(sortedMembers.Count);
        builder.Append("]</color>");

        if (sortedMembers.Count == 0)
        {
            builder.AppendLine();
            builder.Append("<color=#A9A39B>NO NON-PROBE MEMBERS FOUND</color>");
            return builder.ToString();
        }

        for (int i = 0; i < sortedMembers.Count; i++)
        {
            var member = sortedMembers[i];
            string displayName = string.IsNullOrWhiteSpace(member.Value)
                ? $"Steam {member.Key}"
                : member.Value.Replace("<", "<\u200B");

            builder.AppendLine();
            builder.Append("<color=#");
            builder.Append(accent);
            builder.Append(">> ");
            builder.Append(displayName);

            // The host tag is added only when a host id is known and this member has it.
            if (state.HostSteamId != 0 && member.Key == state.HostSteamId)
            {
                builder.Append("  [HOST]");
            }

            builder.Append("</color>");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Fills the caller's list with the sorted members. Returns false with an empty list when the
    /// lobby is unknown or no probe has captured members yet. Returns true, possibly with an empty
    /// list, when a probe found no real members.
    /// </summary>
    internal static bool GetLobbyInspectMembers(
        ulong lobbyId,
        List<KeyValuePair<ulong, string>> destination)
    {
        if (destination == null)
        {
            return false;
        }

        destination.Clear();

        if (lobbyId == 0 ||
            !States.TryGetValue(lobbyId, out LobbyState state) ||
            state == null ||
            !state.MembersKnown)
        {
            return false;
        }

        PopulateSortedLobbyMembers(state, destination);
        return true;
    }

    /// <summary>
    /// Copies the member pairs and sorts them host first, then by name case-insensitively. For
    /// example, host "zed" with members "bob" and "Amy" gives zed, Amy, bob. List.Sort is not
    /// stable, so two names that compare equal may swap places.
    /// </summary>
    private static void PopulateSortedLobbyMembers(
        LobbyState state,
        List<KeyValuePair<ulong, string>> destination)
    {
        destination.Clear();
        if (state == null)
        {
            return;
        }

        foreach (KeyValuePair<ulong, string> member in state.MembersInLobby)
        {
            destination.Add(member);
        }

        // Stable order avoids a member shuffling every refresh. Keep the host first;
        // otherwise sort alphabetically by persona name.
        destination.Sort((left, right) =>
        {
            bool leftHost = state.HostSteamId != 0 && left.Key == state.HostSteamId;
            bool rightHost = state.HostSteamId != 0 && right.Key == state.HostSteamId;
            if (leftHost != rightHost)
            {
                return leftHost ? -1 : 1;
            }

            return StringComparer.OrdinalIgnoreCase.Compare(
                left.Value ?? "", right.Value ?? "");
        });
    }

    /// <summary>
    /// Newline-joined, case-insensitively sorted member names, used by CaptureMembersFromProbe to
    /// detect changes. Returns "" until members are known.
    /// </summary>
    private static string GetMembersDisplayValue(LobbyState state)
    {
        if (state == null || !state.MembersKnown)
        {
            return "";
        }

        var names = new List<string>(state.MembersInLobby.Values);
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return string.Join(Environment.NewLine, names);
    }

    /// <summary>
    /// Points the cached inspect icon at this lobby and refreshes it. Does nothing when lobby info
    /// is disabled or the row has no icon.
    /// </summary>
    private static void RefreshLobbyInspect(LobbyState state)
    {
        if (!LobbyInfoEnabled() || state == null ||
            state.CachedInspectHover == null)
        {
            return;
        }

        state.CachedInspectHover.LobbyId = state.LobbyId;
        state.CachedInspectHover.RefreshIfVisible();
    }

    /// <summary>
    /// Rebuilds the member list while this client is actually joined to the lobby. MembersKnown
    /// becomes true only after the enumeration completes without an exception; a failure leaves the
    /// list empty and unknown. The tooltip refreshes only when the known flag or the names changed.
    /// </summary>
    private static void CaptureMembersFromProbe(Lobby lobby, LobbyState state)
    {
        if (state == null)
        {
            return;
        }

        string previousNames = GetMembersDisplayValue(state);
        bool previouslyKnown = state.MembersKnown;

        state.MembersInLobby.Clear();
        state.MembersKnown = false;
        int ignoredProbes = 0;
        try
        {
            foreach (Friend member in lobby.Members)
            {
                // Zero ids are not real users and are skipped.
                if (member.Id.Value == 0)
                {
                    continue;
                }

                // Skip our own probe account and any other Lobby Filter client
                // probing this same lobby; neither is a real member.
                if (member.IsMe)
                {
                    ignoredProbes++;
                    continue;
                }

                if (IsFriendAdvertisingProbeForLobby(member, state.LobbyId))
                {
                    ignoredProbes++;
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo(
                            $"Ignored probe member '{member.Name}' " +
                            $"while inspecting lobby {state.LobbyId}.");
                    }

                    continue;
                }

                string name = member.Name ?? "";
                string displayName = IsUsefulPersonaName(name)
                    ? name.Trim()
                    : $"Steam {member.Id.Value}";

                // Keyed by Steam id, so a member listed twice appears once.
                state.MembersInLobby[member.Id.Value] = displayName;
            }

            state.MembersKnown = true;
        }
        catch (Exception ex)
        {
            state.MembersInLobby.Clear();
            state.MembersKnown = false;
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    "Could not enumerate probe members for lobby " +
                    $"{state.LobbyId}: {ex.Message}");
            }
        }

        string currentNames = GetMembersDisplayValue(state);
        if (previouslyKnown != state.MembersKnown ||
            previousNames != currentNames)
        {
            RefreshLobbyInspect(state);
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Probe member snapshot for lobby {state.LobbyId}: " +
                    $"realMembers={state.MembersInLobby.Count}, " +
                    $"ignoredProbes={ignoredProbes}.");
            }
        }
    }

    /// <summary>
    /// Runs one probe: suppress base-game lobby-enter handlers, advertise the probe presence, join,
    /// then refresh and read the owner and members, linger, and leave. The finally block undoes
    /// every step that was actually taken, in order: leave, clear presence, restore handlers, reset
    /// the running flags, request a UI scan and start the next queued probe. As an async void
    /// method, its exceptions are only logged.
    /// </summary>
    private static async void ProbeLobbyOnce(LobbyState state)
    {
        if (state == null || !IsLobbyProbeEligible(state) || lobbyProbeRunning)
        {
            return;
        }

        ulong lobbyId = state.LobbyId;
        // Uses the Lobby value stored from the most recent observation of this lobby.
        Lobby lobby = state.Lobby;
        lobbyProbeRunning = true;
        activeProbeLobbyId = lobbyId;
        // Lifecycle flags are set as the probe starts, so a failed initial or follow-up probe is
        // not retried by the scheduler.
        string lifecycleReason = MarkProbeLifecycleStarted(state);

        bool enteredLobby = false;
        bool handlersSuppressed = false;
        bool probePresenceAttempted = false;
        try
        {
            // Suppress only the base game's OnLobbyEntered subscribers for our own
            // short probe. Other lobby events remain subscribed.
            handlersSuppressed = TrySuppressBaseGameLobbyEnteredHandlers();
            if (!handlersSuppressed)
            {
                // Suppression failure has already disabled probing. The finally block still resets
                // the running flags, and nothing else needs undoing.
                return;
            }

            if (States.TryGetValue(lobbyId, out LobbyState markState) &&
                markState != null)
            {
                markState.LastProbeTime = Time.unscaledTime;
            }

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Probing Steam lobby {lobbyId} for " +
                    $"host/joinability ({lifecycleReason}).");
            }

            // Tell other Lobby Filter clients which lobby this temporary member
            // belongs to. Presence is transient and always cleared when the probe ends.
            probePresenceAttempted = true;
            // Presence is set before joining, so other clients can already see the marker when
            // this member appears in the lobby.
            AdvertiseLocalProbePresence(lobbyId);

            RoomEnter result = await lobby.Join();
            if (result != RoomEnter.Success)
            {
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo(
                        $"Steam lobby probe {lobbyId} did not enter: {result}.");
                }

                if (States.TryGetValue(lobbyId, out LobbyState failedState) &&
                    failedState != null)
                {
                    // Any unsuccessful join, definitive or not, clears the member snapshot, so the
                    // tooltip falls back to "waiting for probe".
                    failedState.MembersInLobby.Clear();
                    failedState.MembersKnown = false;
                    RefreshLobbyInspect(failedState);
                }

                ApplyDefinitiveProbeFailure(lobbyId, result);
                return;
            }

            // Set only after a successful join, so the finally block leaves only a lobby this
            // client actually entered.
            enteredLobby = true;

            // The local Lobby struct from the search result can be stale. Refresh
            // the locally joined instance so Steam returns the current host.
            try
            {
                lobby.Refresh();
            }
            catch
            {
            }

            Friend owner = lobby.Owner;
            ulong steamId = owner.Id.Value;
            string name = owner.Name ?? "";
            Relationship relationship = owner.Relationship;
            // Ignored means a blocked non-friend and IgnoredFriend a blocked friend. Friend status
            // also accepts owner.IsFriend.
            bool isBlocked = relationship == Relationship.Ignored ||
                relationship == Relationship.IgnoredFriend;
            bool isFriend = relationship == Relationship.Friend ||
                relationship == Relationship.IgnoredFriend || owner.IsFriend;
            if (States.TryGetValue(lobbyId, out LobbyState probedState) && probedState != null)
            {
                // A successful join clears any earlier rejection record for this lobby.
                probedState.ProbeJoinRejected = false;
                probedState.ProbeJoinRejectReason = null;

                // Exact lobby members, excluding probe accounts, are captured while
                // we are actually joined. Never synthesize members from friend presence.
                CaptureMembersFromProbe(lobby, probedState);

                // Keep a concrete steam id even when persona reporting is temporarily
                // blank. Once that happens, UpdateHostInfo no longer has an owner id and
                // would otherwise overwrite the probe's real host with "Unknown".
                ApplyKnownHostIdentity(probedState, owner, isFriend, isBlocked, "Steam lobby probe");
                // Runs after the identity merge, so the probe's blocked flag is what protection
                // checks.
                ApplyBlockedHostProtection(probedState);

                // Actively ask Steam for the owner's persona so "Unknown" can resolve.
                // An unresolved request is retried on a later probe.
                if (steamId != 0 && !IsUsefulPersonaName(name))
                {
                    // RequestHostPersona skips ids already in flight or resolved, so repeated
                    // probes do not pile up requests.
                    RequestHostPersona(owner);
                }
            }

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Steam lobby probe {lobbyId} resolved host " +
                    $"'{name}' ({steamId}), relationship={relationship}.");
            }

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Lingering in Steam lobby {lobbyId} for " +
                    $"{ProbeLingerSeconds:0.###}s before leaving.");
            }

            // The client stays joined for this delay before the finally block leaves.
            await Task.Delay(TimeSpan.FromSeconds(ProbeLingerSeconds));
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                $"Steam lobby probe {lobbyId} failed: {ex.Message}");
        }
        finally
        {
            if (enteredLobby)
            {
                try
                {
                    lobby.Leave();
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning(
                        $"Could not leave probed Steam lobby {lobbyId}: " +
                        ex.Message);
                }
            }

            if (probePresenceAttempted)
            {
                ClearLocalProbePresence();
            }

            if (handlersSuppressed)
            {
                RestoreBaseGameLobbyEnteredHandlers();
            }

            activeProbeLobbyId = 0;
            lobbyProbeRunning = false;
            uiScanRequested = true;
            // Chains straight to the next queued probe instead of waiting for the next Tick.
            TryStartNextLobbyProbe();
        }
    }

    /// <summary>
    /// Applies one background query result. Each returned lobby has its state created or updated,
    /// host data merged as non-authoritative, LastSeenTime refreshed and validity evaluated. Known
    /// lobbies missing from the result expire after the grace period. The UI is then updated, and
    /// the probe scan timer is reset so newly seen lobbies are queued on the next Tick.
    /// </summary>
    private static void ProcessSnapshot(SteamLobbyManager manager, Lobby[] lobbies)
    {
        float now = Time.unscaledTime;
        HashSet<ulong> seen = SeenScratch;
        seen.Clear();

        for (int i = 0; i < lobbies.Length; i++)
        {
            Lobby lobby = lobbies[i];
            ulong lobbyId = lobby.Id.Value;
            if (lobbyId == 0)
            {
                continue;
            }

            seen.Add(lobbyId);
            if (!States.TryGetValue(lobbyId, out LobbyState state))
            {
                state = new LobbyState { LobbyId = lobbyId };
                States.Add(lobbyId, state);
            }

            bool wasInvalid = state.Invalid;
            string previousReason = state.Reason;
            state.Lobby = lobby;
            state.Name = SafeLobbyName(lobby);
            ObservePublicLobbyState(state, lobby, now);
            UpdateHostInfo(lobby, state, false);
            // Only background snapshots refresh LastSeenTime, which the missing-lobby check below
            // relies on.
            state.LastSeenTime = now;
            state.ConsecutiveMisses = 0;

            EvaluateLobby(lobby, state);
            ApplyBlockedHostProtection(state);

            // Probing is edge-triggered only; there is no invalid-lobby retry loop.
            if (state.Invalid)
            {
                if (!wasInvalid || previousReason != state.Reason)
                {
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo($"Marked lobby {lobbyId} invalid: {state.Reason}");
                    }
                }

                // An invalid lobby skips only the "became valid again" log below.
                continue;
            }

            if (wasInvalid && Plugin.LoggingEnabled)
            {
                Plugin.LogInfo($"Lobby {lobbyId} became valid again; restored row.");
            }
        }

        foreach (KeyValuePair<ulong, LobbyState> pair in States)
        {
            LobbyState state = pair.Value;
            if (seen.Contains(state.LobbyId))
            {
                continue;
            }

            state.ConsecutiveMisses++;
            // For example, last seen at t=100: a snapshot at 104.9 leaves it alone, and one at
            // 105.0 marks it missing. A LastSeenTime that is not positive never expires here.
            if (state.LastSeenTime > 0f && now - state.LastSeenTime >= MissingLobbyGraceSeconds)
            {
                // Switching from another invalid reason keeps the original InvalidSince, because
                // SetInvalid only restarts it when the lobby was valid.
                if (!state.Invalid || state.Reason != "No longer returned by Steam")
                {
                    SetInvalid(state, "No longer returned by Steam");
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo($"Marked lobby {state.LobbyId} invalid: {state.Reason}");
                    }
                }
            }
        }

        ApplySnapshotToUi(manager, lobbies);
        // -1 lets QueueEligibleLobbyProbes run on the next Tick, so lobbies new in this snapshot
        // get their initial probe queued promptly.
        nextProbeQueueScanTime = -1f;

        // Validity or friend state may have changed, so an active filter must run again.
        if (HasActiveLocalFilter(manager))
        {
            localSearchDirty = true;
        }
    }

    /// <summary>
    /// Reads the lobby's cached Owner and merges it into the state. Authoritative callers (vanilla
    /// sources) may set "Unavailable" and log read failures, but do nothing for probe-confirmed
    /// hosts. Background snapshots change nothing when the owner carries no data. A known id is
    /// never cleared, and a known real name is never replaced by a blank one.
    /// </summary>
    private static void UpdateHostInfo(Lobby lobby, LobbyState state, bool authoritativeCurrentListResult)
    {
        if (state == null)
        {
            return;
        }

        // Once a probe has detected the exact host SteamId, do not let subsequent
        // cached-owner refreshes switch the displayed host back to the owner persona.
        if (authoritativeCurrentListResult && state.HostConfirmedByProbe)
        {
            return;
        }

        ulong previousSteamId = state.HostSteamId;
        string previousName = state.HostName;
        bool previousFriend = state.HostIsFriend;
        bool previousBlocked = state.HostIsBlocked;

        try
        {
            Friend owner = lobby.Owner;
            string rawName = owner.Name ?? "";
            Relationship relationship = owner.Relationship;
            ulong ownerSteamId = owner.Id.Value;

            // Owner data counts as present if there is any name, any relationship other than None,
            // or a non-zero id.
            bool hasOwnerPropertyData = !string.IsNullOrWhiteSpace(rawName) ||
                relationship != Relationship.None ||
                ownerSteamId != 0;

            // Ordinary background snapshots without owner data change nothing.
            if (!authoritativeCurrentListResult && !hasOwnerPropertyData)
            {
                return;
            }

            if (ownerSteamId != 0)
            {
                // A zero owner id leaves the previously known id in place.
                state.HostSteamId = ownerSteamId;
            }

            // A missing current-list name is not strong enough to replace a known
            // name. It simply waits for persona data.
            if (IsUsefulPersonaName(rawName))
            {
                state.HostName = rawName.Trim();
            }
            else if (authoritativeCurrentListResult &&
                     state.HostSteamId == 0 &&
                     relationship == Relationship.None &&
                     !state.HostIsFriend &&
                     !state.HostIsBlocked)
            {
                // "Unavailable" is used only when nothing about the host is known: no id, no
                // relationship, and no friend or blocked flag.
                state.HostName = "Unavailable";
            }
            else if (string.IsNullOrWhiteSpace(state.HostName))
            {
                // For example, an id is known but the name is blank and there is no earlier name,
                // so the label shows "Unknown".
                state.HostName = "Unknown";
            }

            if (hasOwnerPropertyData)
            {
                // Friend and blocked flags follow Steam's relationship whenever owner data exists,
                // which can undo a friend flag inferred earlier from presence.
                state.HostIsBlocked = relationship == Relationship.Ignored ||
                    relationship == Relationship.IgnoredFriend;
                state.HostIsFriend = relationship == Relationship.Friend ||
                    relationship == Relationship.IgnoredFriend;
            }

            // Some lobby search results carry no persona name. Ask Steam for that
            // user's info so a later refresh can show the real name.
            if (!IsUsefulPersonaName(rawName) && ownerSteamId != 0)
            {
                RequestHostPersona(owner);
            }

            if (string.IsNullOrWhiteSpace(rawName) &&
                ownerSteamId == 0 &&
                authoritativeCurrentListResult &&
                state.HostSteamId == 0 &&
                !state.HostIsFriend &&
                !state.HostIsBlocked)
            {
                state.HostName = "Unavailable";
            }

            if (Plugin.LoggingEnabled)
            {
                bool changed = previousSteamId != state.HostSteamId ||
                               previousName != state.HostName ||
                               previousFriend != state.HostIsFriend ||
                               previousBlocked != state.HostIsBlocked;
                if (changed)
                {
                    Plugin.LogInfo(
                        $"Host data for lobby {state.LobbyId}: " +
                        $"name='{state.HostName}', rawName='{rawName}', " +
                        $"id={ownerSteamId}, relationship={relationship}, " +
                        $"friend={state.HostIsFriend}, blocked={state.HostIsBlocked}.");
                }
            }
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled && authoritativeCurrentListResult)
            {
                Plugin.LogInfo($"Host read failed for lobby {state.LobbyId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Asks Steam for one user's persona, at most one request per id in flight. A usable name
    /// updates every state whose host id matches, probe-confirmed ones included, and marks the id
    /// as completed. An unresolved name leaves the id eligible for a later request. The in-flight
    /// mark is removed in finally whatever happens.
    /// </summary>
    private static async void RequestHostPersona(Friend owner)
    {
        ulong steamId = owner.Id.Value;
        if (steamId == 0 ||
            HostPersonaRequestsInFlight.Contains(steamId) ||
            HostPersonaRequestsCompleted.Contains(steamId))
        {
            return;
        }

        HostPersonaRequestsInFlight.Add(steamId);
        try
        {
            await owner.RequestInfoAsync();
            string personaName = owner.Name ?? "";
            bool resolved = IsUsefulPersonaName(personaName);

            // Lobby-list calls do not rewrite the name embedded in an
            // already-returned Lobby struct. Update all snapshot entries for this
            // Steam user after Steam supplies the actual persona.
            if (resolved)
            {
                foreach (KeyValuePair<ulong, LobbyState> pair in States)
                {
                    LobbyState state = pair.Value;
                    if (state == null || state.HostSteamId != steamId)
                    {
                        continue;
                    }

                    state.HostName = personaName.Trim();
                    // The relationship is read again after the await, so friend and blocked flags
                    // reflect the same moment as the resolved name.
                    Relationship relationship = owner.Relationship;
                    state.HostIsFriend = relationship == Relationship.Friend ||
                        relationship == Relationship.IgnoredFriend ||
                        owner.IsFriend;
                    state.HostIsBlocked = relationship == Relationship.Ignored ||
                        relationship == Relationship.IgnoredFriend;
                    state.AppliedHostName = null;
                    state.VisualStateInitialized = false;
                    uiScanRequested = true;
                }

                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo(
                        $"Steam persona resolved host {steamId} as '{personaName}'.");
                }
            }

            if (resolved)
            {
                HostPersonaRequestsCompleted.Add(steamId);
            }
            else if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Steam persona for host {steamId} is still unresolved " +
                    $"('{personaName}'); it will be retried on a later probe.");
            }
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo(
                    $"Steam persona request failed for host {steamId}: {ex.Message}");
            }
        }
        finally
        {
            HostPersonaRequestsInFlight.Remove(steamId);
        }
    }

    /// <summary>
    /// Requires the FriendLobbies setting. The host must be a friend or at least one confirmed
    /// friend must be inside, and a blocked host cancels the highlight. For example, a friend
    /// inside a lobby whose host is blocked gets no green.
    /// </summary>
    private static bool FriendHighlightEnabled(LobbyState state)
    {
        if (state == null || Plugin.FriendLobbies == null || !Plugin.FriendLobbies.Value)
        {
            return false;
        }

        // Highlight when the host is a Steam friend or at least one friend is
        // inside, unless the host is blocked.
        return (state.HostIsFriend || state.FriendsInLobby.Count > 0) &&
               !state.HostIsBlocked;
    }

    /// <summary>
    /// With the BlockedLobbies setting off, a blocked host gets no special treatment: the row can
    /// be removed and Join follows normal validity.
    /// </summary>
    private static bool BlockedHostVisualEnabled(LobbyState state)
    {
        return state != null &&
            Plugin.BlockedLobbies != null &&
            Plugin.BlockedLobbies.Value &&
            state.HostIsBlocked;
    }

    private static bool HostNameEnabled()
    {
        return Plugin.ShowHostName != null && Plugin.ShowHostName.Value;
    }

    /// <summary>
    /// Guarantees a blocked host's row is never counted as removed. Refreshing InvalidSince on
    /// every call also restarts the removal countdown, so if the setting is later turned off the
    /// row still waits a full delay before removal.
    /// </summary>
    private static void ApplyBlockedHostProtection(LobbyState state)
    {
        if (!BlockedHostVisualEnabled(state))
        {
            return;
        }

        // Hard guarantee: a confirmed blocked host always remains visible. It
        // also takes priority over the friend override; a block cannot become
        // a green friend lobby or silently disappear on a later refresh.
        state.Removed = false;
        if (state.Invalid)
        {
            state.InvalidSince = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Checks run in priority order, and the first failure sets the reason. For example, a full
    /// lobby on the wrong version is reported as the wrong version. Only a lobby passing every
    /// check, including having no probe rejection, becomes valid.
    /// </summary>
    private static void EvaluateLobby(Lobby lobby, LobbyState state)
    {
        if (string.IsNullOrWhiteSpace(state.Name))
        {
            SetInvalid(state, "Lobby has no name");
            return;
        }

        // A lobby without "vers" data skips the version comparison instead of failing it.
        string version = SafeGetData(lobby, "vers");
        if (!string.IsNullOrEmpty(version))
        {
            string currentVersion = GetGameVersionString();
            if (currentVersion != null && !string.Equals(version, currentVersion, StringComparison.Ordinal))
            {
                SetInvalid(state, GetWrongVersionReason(version));
                return;
            }
        }

        string joinable = SafeGetData(lobby, "joinable");
        // Only the text "false", in any case, counts; a missing "joinable" key passes.
        if (string.Equals(joinable, "false", StringComparison.OrdinalIgnoreCase))
        {
            SetInvalid(state, "Host has already landed / lobby not joinable");
            return;
        }

        if (lobby.MemberCount < 1)
        {
            SetInvalid(state, "Lobby has no members");
            return;
        }

        // For example 4 of 4 members is full. A MaxMembers of 0 with one member also counts as
        // full.
        if (lobby.MemberCount >= lobby.MaxMembers)
        {
            SetInvalid(state, "Lobby is full");
            return;
        }

        if (state.ProbeJoinRejected)
        {
            SetInvalid(
                state,
                string.IsNullOrWhiteSpace(state.ProbeJoinRejectReason)
                    ? "Steam probe confirmed lobby is unjoinable"
                    : state.ProbeJoinRejectReason);
            return;
        }

        SetValid(state);
    }

    /// <summary>
    /// Clears every invalid and removed marker. Because Removed is cleared too, ApplySnapshotToUi
    /// may append a new row for a lobby whose row was destroyed earlier.
    /// </summary>
    private static void SetValid(LobbyState state)
    {
        bool wasUnavailable = state.Invalid || state.Removed;
        state.Invalid = false;
        state.Reason = "";
        state.InvalidSince = -1f;
        state.Removed = false;

        if (wasUnavailable)
        {
            // A lobby that became valid again must be re-evaluated by active filters.
            localSearchDirty = true;
        }
    }

    /// <summary>
    /// InvalidSince is set only when the lobby turns invalid or has no start time, so a reason
    /// change doesn't restart the clock. For example, "Lobby is full" at t=50 then "Wrong game
    /// version" at t=60 still removes at t=80 with the default 30 s delay.
    /// </summary>
    private static void SetInvalid(LobbyState state, string reason)
    {
        bool changed = !state.Invalid || state.Reason != reason;
        if (!state.Invalid || state.InvalidSince < 0f)
        {
            state.InvalidSince = Time.unscaledTime;
        }

        state.Invalid = true;
        state.Reason = reason;

        if (changed)
        {
            localSearchDirty = true;
        }
    }

    /// <summary>
    /// Negative configured values become 0, meaning an invalid row is removed at the next
    /// UpdateSlot.
    /// </summary>
    private static float GetInvalidRemoveDelay()
    {
        return Plugin.InvalidRemoveDelay == null
            ? DefaultInvalidRemoveDelay
            : Mathf.Max(0f, Plugin.InvalidRemoveDelay.Value);
    }

    /// <summary>
    /// For example, invalid since t=10 with the default 30 s delay is removed once unscaled time
    /// reaches 40. Rows protected by the blocked-host visual are never removed.
    /// </summary>
    private static bool ShouldRemove(LobbyState state)
    {
        if (BlockedHostVisualEnabled(state))
        {
            return false;
        }

        return state != null && state.Invalid && state.InvalidSince >= 0f &&
               Time.unscaledTime - state.InvalidSince >= GetInvalidRemoveDelay();
    }

    /// <summary>
    /// Returns the lobby's "name" data or "".
    /// </summary>
    private static string SafeLobbyName(Lobby lobby)
    {
        return SafeGetData(lobby, "name") ?? "";
    }

    /// <summary>
    /// Returns "" for a missing key or when reading throws, so callers can compare without null
    /// checks.
    /// </summary>
    private static string SafeGetData(Lobby lobby, string key)
    {
        try
        {
            return lobby.GetData(key) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Updates rows that already exist, then appends a row for each returned lobby that has none.
    /// Lobbies that are both removed and invalid are not appended. Without a local filter, the blank
    /// text is then set from how many rows are actually active.
    /// </summary>
    private static void ApplySnapshotToUi(SteamLobbyManager manager, Lobby[] snapshot)
    {
        // The shared scratch map from GetExistingSlots. CreateSlot reads it to place new rows
        // under the lowest row, and each created slot is added so the next append goes further
        // down.
        Dictionary<ulong, LobbySlot> existing = GetExistingSlots(manager);

        foreach (KeyValuePair<ulong, LobbySlot> pair in existing)
        {
            if (States.TryGetValue(pair.Key, out LobbyState state))
            {
                UpdateSlot(pair.Value, state);
            }
        }

        for (int i = 0; i < snapshot.Length; i++)
        {
            Lobby lobby = snapshot[i];
            ulong lobbyId = lobby.Id.Value;
            if (lobbyId == 0 || existing.ContainsKey(lobbyId))
            {
                continue;
            }

            // A lobby is appended unless it is both removed and invalid.
            if (States.TryGetValue(lobbyId, out LobbyState state) &&
                (!state.Removed || !state.Invalid))
            {
                LobbySlot slot = CreateSlot(manager, state, existing);
                if (slot != null)
                {
                    existing[lobbyId] = slot;
                }
            }
        }

        // While a local filter is active, ApplyLocalNameSearch owns the blank text and its delay.
        if (manager.serverListBlankText != null && !HasActiveLocalFilter(manager))
        {
            // Only rows active in the hierarchy count, so rows an earlier filter pass hid are
            // treated as not visible.
            int visibleCount = 0;
            foreach (KeyValuePair<ulong, LobbySlot> pair in existing)
            {
                LobbySlot slot = pair.Value;
                if (slot != null && slot.gameObject.activeInHierarchy)
                {
                    visibleCount++;
                }
            }

            string expectedText = visibleCount == 0 ? "No servers have been found" : "";
            if (manager.serverListBlankText.text != expectedText)
            {
                manager.serverListBlankText.text = expectedText;
            }
        }
    }

    /// <summary>
    /// True for rows this class instantiated, recognized by the AppendedRowPrefix on the row root's
    /// name.
    /// </summary>
    private static bool IsLobbyReworkAppendedRow(Transform rowRoot)
    {
        return rowRoot != null && rowRoot.gameObject.name != null &&
               rowRoot.gameObject.name.StartsWith(AppendedRowPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefers the id on the slot's Lobby value and falls back to its lobbyId field when that is 0.
    /// </summary>
    private static ulong GetLobbyId(LobbySlot slot)
    {
        if (slot == null)
        {
            return 0;
        }

        ulong lobbyId = slot.thisLobby.Id.Value;
        if (lobbyId == 0)
        {
            lobbyId = slot.lobbyId;
        }

        return lobbyId;
    }

    /// <summary>
    /// Climbs from the slot to the direct child of the container. For example
    /// container/Row/Inner/LobbySlot gives Row. If the slot is not under the container, it climbs
    /// to the topmost ancestor. With no container, the slot's own transform is returned.
    /// </summary>
    private static Transform GetLobbyRowRoot(LobbySlot slot, Transform container)
    {
        if (slot == null)
        {
            return null;
        }

        Transform rowRoot = slot.transform;
        if (container == null)
        {
            return rowRoot;
        }

        while (rowRoot.parent != null && rowRoot.parent != container)
        {
            rowRoot = rowRoot.parent;
        }

        return rowRoot;
    }

    private static RectTransform GetLobbyRowRect(LobbySlot slot, Transform container)
    {
        Transform rowRoot = GetLobbyRowRoot(slot, container);
        return rowRoot == null ? null : rowRoot as RectTransform;
    }

    /// <summary>
    /// The row is deactivated before Destroy because Destroy takes effect at the end of the frame;
    /// the row disappears from activeInHierarchy checks and layout right away.
    /// </summary>
    private static void DestroyLobbyRowRoot(LobbySlot slot, SteamLobbyManager manager)
    {
        if (slot == null || manager == null || manager.levelListContainer == null)
        {
            return;
        }

        Transform rowRoot = GetLobbyRowRoot(slot, manager.levelListContainer);
        if (rowRoot == null)
        {
            return;
        }

        rowRoot.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(rowRoot.gameObject);
    }

    /// <summary>
    /// Returns the shared map of lobby id to slot and attaches each slot to its state. The fast
    /// path reuses state.Slot references when no rescan was requested and the child count is
    /// unchanged. The full path scans every LobbySlot, destroys rows of removed invalid lobbies,
    /// and keeps one row per lobby id.
    /// </summary>
    private static Dictionary<ulong, LobbySlot> GetExistingSlots(SteamLobbyManager manager)
    {
        Dictionary<ulong, LobbySlot> slots = ExistingSlotsScratch;
        slots.Clear();

        if (manager == null || manager.levelListContainer == null)
        {
            return slots;
        }

        int childCount = manager.levelListContainer.childCount;
        if (!uiScanRequested && childCount == cachedContainerChildCount)
        {
            // Fast path: no vanilla UI mutation was observed since the last scan.
            // Reuse only strongly owned wrappers and validate their pointers.
            foreach (KeyValuePair<ulong, LobbyState> pair in States)
            {
                LobbyState state = pair.Value;
                if (state != null && state.Slot != null && !state.Removed)
                {
                    slots[pair.Key] = state.Slot;
                }
            }

            // An empty fast-path result, for example before any state has a slot, falls through to
            // the full scan.
            if (slots.Count > 0)
            {
                return slots;
            }
        }

        slots.Clear();

        List<LobbySlot> childSlots = ExistingSlotsListScratch;
        childSlots.Clear();
        manager.levelListContainer.GetComponentsInChildren(true, childSlots);

        bool removedDuplicate = false;
        for (int i = 0; i < childSlots.Count; i++)
        {
            LobbySlot slot = childSlots[i];
            if (slot == null)
            {
                continue;
            }

            Transform rowRoot = GetLobbyRowRoot(slot, manager.levelListContainer);
            if (rowRoot == null)
            {
                continue;
            }

            ulong lobbyId = GetLobbyId(slot);
            if (lobbyId == 0)
            {
                continue;
            }

            // A row for a lobby that is both removed and invalid, for example re-created by
            // vanilla, is destroyed again.
            if (States.TryGetValue(lobbyId, out LobbyState state) &&
                state.Removed &&
                state.Invalid)
            {
                DestroyLobbyRowRoot(slot, manager);
                removedDuplicate = true;
                continue;
            }

            if (slots.TryGetValue(lobbyId, out LobbySlot canonicalSlot))
            {
                // Keep exactly one row per Steam lobby. Prefer the vanilla-owned row;
                // our appended row is only a fallback if vanilla somehow removed its own.
                Transform canonicalRoot = GetLobbyRowRoot(canonicalSlot, manager.levelListContainer);
                // Two slots in the same row root are the same row, not a duplicate.
                if (canonicalRoot == rowRoot)
                {
                    continue;
                }

                // Decision table: canonical appended and current vanilla means replace the
                // canonical; canonical vanilla and current appended means drop the current; two
                // rows of the same kind means drop the current.
                bool replaceCanonical = IsLobbyReworkAppendedRow(canonicalRoot) &&
                                        !IsLobbyReworkAppendedRow(rowRoot);
                bool dropCurrent = !IsLobbyReworkAppendedRow(canonicalRoot) &&
                                   IsLobbyReworkAppendedRow(rowRoot);

                if (replaceCanonical)
                {
                    DestroyLobbyRowRoot(canonicalSlot, manager);
                    slots[lobbyId] = slot;
                    if (States.TryGetValue(lobbyId, out LobbyState replacementState))
                    {
                        AttachSlot(replacementState, slot);
                    }

                    removedDuplicate = true;
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo($"Replaced appended duplicate with vanilla row for {lobbyId}.");
                    }
                    continue;
                }

                if (dropCurrent)
                {
                    DestroyLobbyRowRoot(slot, manager);
                    removedDuplicate = true;
                    if (Plugin.LoggingEnabled)
                    {
                        Plugin.LogInfo($"Removed appended duplicate row for {lobbyId}.");
                    }
                    continue;
                }

                // Rare duplicate between two rows of the same owner; remove the current one.
                DestroyLobbyRowRoot(slot, manager);
                removedDuplicate = true;
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo($"Removed same-owner duplicate row for {lobbyId}.");
                }
                continue;
            }

            slots[lobbyId] = slot;
            if (States.TryGetValue(lobbyId, out LobbyState existingState))
            {
                AttachSlot(existingState, slot);
            }
        }

        if (removedDuplicate)
        {
            // Root destruction changes the local UI topology. Force a fresh scan on
            // the next pass after vanilla's pending mutations settle.
            cachedContainerChildCount = -1;
            uiScanRequested = true;
        }
        else
        {
            // Without destruction the container topology is stable, so the fast path can be
            // trusted until the count changes again.
            cachedContainerChildCount = manager.levelListContainer.childCount;
            uiScanRequested = false;
        }
        return slots;
    }

    /// <summary>
    /// A search field holding only whitespace counts as no search.
    /// </summary>
    internal static bool HasActiveLocalNameSearch(SteamLobbyManager manager)
    {
        return manager != null &&
               manager.serverTagInputField != null &&
               !string.IsNullOrWhiteSpace(manager.serverTagInputField.text);
    }

    /// <summary>
    /// True when any Show type is selected or tag hiding is on.
    /// </summary>
    private static bool HasActiveShowFilter()
    {
        return selectedShowFilterMask != 0 || hideSearchTags;
    }

    /// <summary>
    /// Text for logs. For example Joinable plus Blocked with tag hiding gives "Joinable, Blocked,
    /// Hide tags", and an empty mask gives "All".
    /// </summary>
    private static string GetSelectedShowFilter()
    {
        var parts = new List<string>();
        if ((selectedShowFilterMask & ShowJoinableMask) != 0) parts.Add("Joinable");
        if ((selectedShowFilterMask & ShowFriendsMask) != 0) parts.Add("Friends");
        if ((selectedShowFilterMask & ShowBlockedMask) != 0) parts.Add("Blocked");
        if ((selectedShowFilterMask & ShowUnjoinableMask) != 0) parts.Add("Unjoinable");
        if (parts.Count == 0) parts.Add("All");
        if (hideSearchTags) parts.Add("Hide tags");
        return string.Join(", ", parts.ToArray());
    }

    /// <summary>
    /// Caption for the closed dropdown. For example mask 2 gives "Show: Friends", mask 2 with tag
    /// hiding gives "Show: 2 selected", mask 3 gives "Show: 2 selected", and mask 0 with tag hiding
    /// gives "Show: All + Hide".
    /// </summary>
    private static string GetShowDropdownCaption()
    {
        int count = 0;
        if ((selectedShowFilterMask & ShowJoinableMask) != 0) count++;
        if ((selectedShowFilterMask & ShowFriendsMask) != 0) count++;
        if ((selectedShowFilterMask & ShowBlockedMask) != 0) count++;
        if ((selectedShowFilterMask & ShowUnjoinableMask) != 0) count++;
        if (count == 0)
        {
            return hideSearchTags ? "Show: All + Hide" : "Show: All";
        }

        if (count == 1 && !hideSearchTags)
        {
            if ((selectedShowFilterMask & ShowJoinableMask) != 0) return "Show: Joinable";
            if ((selectedShowFilterMask & ShowFriendsMask) != 0) return "Show: Friends";
            if ((selectedShowFilterMask & ShowBlockedMask) != 0) return "Show: Blocked";
            return "Show: Unjoinable";
        }

        int selectedCount = count + (hideSearchTags ? 1 : 0);
        return $"Show: {selectedCount} selected";
    }

    /// <summary>
    /// Indexes follow ShowFilterBaseLabels: 0 All, 1 to 4 the type bits, 5 Hide tags. "All" reads
    /// as selected exactly when no type bit is set.
    /// </summary>
    private static bool IsShowMenuOptionSelected(int optionIndex)
    {
        switch (optionIndex)
        {
            case 0: return selectedShowFilterMask == 0;
            case 1: return (selectedShowFilterMask & ShowJoinableMask) != 0;
            case 2: return (selectedShowFilterMask & ShowFriendsMask) != 0;
            case 3: return (selectedShowFilterMask & ShowBlockedMask) != 0;
            case 4: return (selectedShowFilterMask & ShowUnjoinableMask) != 0;
            case 5: return hideSearchTags;
            default: return false;
        }
    }

    /// <summary>
    /// Out-of-range indexes give "" instead of throwing.
    /// </summary>
    private static string GetShowMenuOptionLabel(int optionIndex)
    {
        if (optionIndex < 0 || optionIndex >= ShowFilterBaseLabels.Length)
        {
            return "";
        }

        return ShowFilterBaseLabels[optionIndex];
    }

    /// <summary>
    /// Applies one click in the Show menu. Friends and Blocked are plain toggles, while Joinable
    /// and Unjoinable replace each other. Afterwards the visuals are refreshed and a forced filter
    /// pass runs at once instead of waiting for the next frame.
    /// </summary>
    private static void ToggleShowMenuOption(int optionIndex)
    {
        switch (optionIndex)
        {
            case 0:
                // "All" clears every type below, but it leaves Hide-tags untouched.
                selectedShowFilterMask = 0;
                break;
            case 1:
                if ((selectedShowFilterMask & ShowJoinableMask) != 0)
                {
                    selectedShowFilterMask &= ~ShowJoinableMask;
                }
                else
                {
                    // Joinable and Unjoinable are mutually exclusive.
                    selectedShowFilterMask &= ~ShowUnjoinableMask;
                    selectedShowFilterMask |= ShowJoinableMask;
                }
                break;
            case 2:
                selectedShowFilterMask ^= ShowFriendsMask;
                break;
            case 3:
                selectedShowFilterMask ^= ShowBlockedMask;
                break;
            case 4:
                if ((selectedShowFilterMask & ShowUnjoinableMask) != 0)
                {
                    selectedShowFilterMask &= ~ShowUnjoinableMask;
                }
                else
                {
                    selectedShowFilterMask &= ~ShowJoinableMask;
                    selectedShowFilterMask |= ShowUnjoinableMask;
                }
                break;
            case 5:
                hideSearchTags = !hideSearchTags;
                break;
        }

        RefreshShowDropdownVisuals();
        localSearchDirty = true;
        SteamLobbyManager manager = cachedManager;
        if (manager != null)
        {
            ApplyLocalNameSearch(manager, true);
        }
    }

    /// <summary>
    /// Order must match the option indexes used by IsShowMenuOptionSelected and
    /// ToggleShowMenuOption.
    /// </summary>
    private static readonly string[] ShowFilterBaseLabels =
    {
        "Show: All",
        "Joinable",
        "Friends",
        "Blocked",
        "Unjoinable",
        "Hide tags"
    };
    /// <summary>
    /// Parses the configured tag list once per distinct raw value. Commas, semicolons and line
    /// breaks separate tags; they are trimmed, and case-insensitive duplicates are dropped. For
    /// example "foo, Bar;FOO\nbaz" gives foo, Bar, baz. The returned list is shared and refilled on
    /// the next change.
    /// </summary>
    private static List<string> GetConfiguredSearchTags()
    {
        string raw = Plugin.SearchTags == null ? "" : (Plugin.SearchTags.Value ?? "");
        if (string.Equals(raw, cachedSearchTagsRaw, StringComparison.Ordinal))
        {
            return CachedSearchTags;
        }

        cachedSearchTagsRaw = raw;
        CachedSearchTags.Clear();

        string[] tokens = raw.Split(new[] { ',', ';', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++)
        {
            string tag = tokens[i].Trim();
            if (tag.Length == 0)
            {
                continue;
            }

            bool duplicate = false;
            for (int j = 0; j < CachedSearchTags.Count; j++)
            {
                if (string.Equals(CachedSearchTags[j], tag,
                    StringComparison.OrdinalIgnoreCase))
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                CachedSearchTags.Add(tag);
            }
        }

        return CachedSearchTags;
    }

    /// <summary>
    /// Case-insensitive substring test against every configured tag, active only while tag hiding
    /// is on. For example tag "mod" hides a lobby named "Modded run".
    /// </summary>
    private static bool LobbyNameContainsHiddenTag(string lobbyName)
    {
        if (!hideSearchTags || string.IsNullOrEmpty(lobbyName))
        {
            return false;
        }

        List<string> tags = GetConfiguredSearchTags();
        for (int i = 0; i < tags.Count; i++)
        {
            if (lobbyName.IndexOf(tags[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasActiveLocalFilter(SteamLobbyManager manager)
    {
        return HasActiveLocalNameSearch(manager) ||
            HasActiveShowFilter();
    }

    /// <summary>
    /// Caching the manager lets Show-menu toggles run a filter pass even before Tick has found one.
    /// </summary>
    internal static void NotifyLocalNameSearchChanged(SteamLobbyManager manager)
    {
        if (manager != null)
        {
            cachedManager = manager;
        }

        // The per-frame local apply pass observes the normalized stored text. This
        // notification records intent without adding a second filtering path.
        localSearchDirty = true;
    }

    /// <summary>
    /// Nulling the raw text forces a reparse even when the configured string is the same, then
    /// filters immediately if a manager is known.
    /// </summary>
    internal static void NotifySearchTagsChanged()
    {
        cachedSearchTagsRaw = null;
        CachedSearchTags.Clear();
        localSearchDirty = true;

        if (cachedManager != null)
        {
            ApplyLocalNameSearch(cachedManager, true);
        }
    }

    /// <summary>
    /// Decides whether a row stays visible. Removed lobbies, a failed name search and a hidden tag
    /// each exclude it. With no Show type selected everything else matches; otherwise selected
    /// types combine with OR. For example, Friends plus Unjoinable shows lobbies that are either.
    /// </summary>
    private static bool StateMatchesLocalFilters(LobbyState state, string search)
    {
        if (state == null || state.Removed)
        {
            return false;
        }

        string name = state.Name ?? "";
        if (!string.IsNullOrWhiteSpace(search) &&
            name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        if (LobbyNameContainsHiddenTag(name))
        {
            return false;
        }

        if (selectedShowFilterMask == 0)
        {
            return true;
        }

        bool matches = false;
        if ((selectedShowFilterMask & ShowJoinableMask) != 0)
        {
            matches |= !state.Invalid && !state.ProbeJoinRejected;
        }

        if ((selectedShowFilterMask & ShowFriendsMask) != 0)
        {
            matches |= state.HostIsFriend || state.FriendsInLobby.Count > 0;
        }

        if ((selectedShowFilterMask & ShowBlockedMask) != 0)
        {
            matches |= state.HostIsBlocked;
        }

        if ((selectedShowFilterMask & ShowUnjoinableMask) != 0)
        {
            matches |= state.Invalid || state.ProbeJoinRejected;
        }

        return matches;
    }

    /// <summary>
    /// Shows or hides each row according to StateMatchesLocalFilters and packs the visible rows
    /// from the top at SlotSpacing intervals. While a filter is active it also owns the blank-list
    /// text, with a short delay before "No servers have been found". Returns early when nothing
    /// relevant changed, unless forced.
    /// </summary>
    private static void ApplyLocalNameSearch(SteamLobbyManager manager, bool force = false)
    {
        if (manager == null || manager.levelListContainer == null)
        {
            return;
        }

        string search = manager.serverTagInputField == null ? "" : (manager.serverTagInputField.text ?? "").Trim();
        int childCount = manager.levelListContainer.childCount;
        bool active = !string.IsNullOrWhiteSpace(search) || HasActiveShowFilter();
        bool filterContextChanged =
            lastAppliedNameSearch != search ||
            lastAppliedShowFilterMask != selectedShowFilterMask ||
            lastAppliedHideSearchTags != hideSearchTags;
        // Keeps the method running while an empty result waits for its message, so the text
        // appears after the delay without any other trigger.
        bool needsEmptyStateMaintenance =
            emptyFilterCandidateSince >= 0f &&
            manager.serverListBlankText != null &&
            manager.serverListBlankText.text != "No servers have been found";

        // Ordinary backup refreshes frequently rebuild the same 0-100 rows with
        // no search change. Reposition only when one of the above explicitly requests it.
        if (!force && !localSearchDirty && !filterContextChanged &&
            lastAppliedSearchChildCount == childCount &&
            !needsEmptyStateMaintenance)
        {
            return;
        }

        // No active filter now and none before: there is nothing to reposition.
        if (!active && !localFilterWasActive)
        {
            // The fingerprint is still recorded, so the same unfiltered state doesn't keep
            // re-entering this method.
            lastAppliedNameSearch = search;
            lastAppliedShowFilterMask = selectedShowFilterMask;
            lastAppliedHideSearchTags = hideSearchTags;
            lastAppliedSearchChildCount = childCount;
            localSearchDirty = false;
            return;
        }
        if (filterContextChanged)
        {
            // A new search or Show choice restarts the empty-result delay.
            emptyFilterCandidateSince = -1f;
        }

        lastAppliedNameSearch = search;
        lastAppliedShowFilterMask = selectedShowFilterMask;
        lastAppliedHideSearchTags = hideSearchTags;
        lastAppliedSearchChildCount = childCount;
        localSearchDirty = false;
        // Recording this lets the first pass after a filter is cleared still run, re-showing every
        // matching row.
        localFilterWasActive = active;

        List<LobbySlot> childSlots = FilterSlotsScratch;
        childSlots.Clear();
        manager.levelListContainer.GetComponentsInChildren(true, childSlots);

        HashSet<int> seenRoots = FilterSeenRootsScratch;
        seenRoots.Clear();
        List<RectTransform> visibleRows = FilterVisibleRowsScratch;
        visibleRows.Clear();
        float topY = float.MinValue;

        for (int i = 0; i < childSlots.Count; i++)
        {
            LobbySlot slot = childSlots[i];
            if (slot == null)
            {
                continue;
            }

            Transform rowRoot = GetLobbyRowRoot(slot, manager.levelListContainer);
            RectTransform rowRect = rowRoot as RectTransform;
            if (rowRoot == null || rowRect == null)
            {
                continue;
            }

            int rootId = rowRoot.GetInstanceID();
            // One row can hold several LobbySlot components; each row root is handled once.
            if (!seenRoots.Add(rootId))
            {
                continue;
            }

            // The highest Y over all rows, visible or not, so packing starts where the list
            // starts.
            if (rowRect.anchoredPosition.y > topY)
            {
                topY = rowRect.anchoredPosition.y;
            }

            ulong lobbyId = GetLobbyId(slot);
            LobbyState state = null;
            // Rows whose lobby id has no state are hidden in any pass that reaches this point.
            bool visible = lobbyId != 0 &&
                States.TryGetValue(lobbyId, out state) &&
                StateMatchesLocalFilters(state, search);
            rowRoot.gameObject.SetActive(visible);
            if (visible)
            {
                visibleRows.Add(rowRect);
            }
        }

        // Vanilla's added rows are appended in their original snapshot order,
        // which is not necessarily the old visible order. Re-rank the owned rows
        // and compact gaps left by filtered/removed rows so the display is stable.
        visibleRows.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
        if (topY == float.MinValue)
        {
            topY = 0f;
        }

        for (int i = 0; i < visibleRows.Count; i++)
        {
            RectTransform row = visibleRows[i];
            Vector2 anchored = row.anchoredPosition;
            // For example, with topY 0 the visible rows land at 0, -42 and -84.
            anchored.y = topY - SlotSpacing * i;
            row.anchoredPosition = anchored;
        }

        if (manager.serverListBlankText != null)
        {
            if (visibleRows.Count == 0)
            {
                // For example, empty since t=12.0: the text stays blank at 12.5 and the message
                // appears from 12.75.
                if (emptyFilterCandidateSince < 0f)
                {
                    emptyFilterCandidateSince = Time.unscaledTime;
                }

                // Brief zero-result moments keep the text blank.
                if (Time.unscaledTime - emptyFilterCandidateSince >= EmptyFilterMessageDelay)
                {
                    manager.serverListBlankText.text = "No servers have been found";
                }
                else
                {
                    manager.serverListBlankText.text = "";
                }
            }
            else
            {
                emptyFilterCandidateSince = -1f;
                manager.serverListBlankText.text = "";
            }
        }

        if (Plugin.LoggingEnabled && (filterContextChanged || force))
        {
            Plugin.LogInfo(
                $"Local lobby filter: search='{search}', show='{GetSelectedShowFilter()}', " +
                $"visible={visibleRows.Count}.");
        }
    }
    /// <summary>
    /// Lowercases the text and keeps only letters and digits. For example "With detected mods:"
    /// gives "withdetectedmods". The buffer can be the input's length because the output is never
    /// longer.
    /// </summary>
    private static string NormalizeUiLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        char[] chars = new char[value.Length];
        int length = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = char.ToLowerInvariant(value[i]);
            if (char.IsLetterOrDigit(ch))
            {
                chars[length++] = ch;
            }
        }

        return new string(chars, 0, length);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and loaded assets. The scene checks keep
    /// only objects in a loaded scene, and the first normalized match wins.
    /// </summary>
    private static Component FindCompatibilityLabelGlobal(string labelText)
    {
        string wanted = NormalizeUiLabel(labelText);

        TMP_Text[] textControls =
            Resources.FindObjectsOfTypeAll<TMP_Text>();
        for (int i = 0; i < textControls.Length; i++)
        {
            TMP_Text text = textControls[i];
            if (text == null || text.gameObject.scene.IsValid() == false ||
                text.gameObject.scene.isLoaded == false)
            {
                continue;
            }

            if (NormalizeUiLabel(text.text) == wanted)
            {
                return text;
            }
        }

        Text[] legacyTexts = Resources.FindObjectsOfTypeAll<Text>();
        for (int i = 0; i < legacyTexts.Length; i++)
        {
            Text text = legacyTexts[i];
            if (text == null || text.gameObject.scene.IsValid() == false ||
                text.gameObject.scene.isLoaded == false)
            {
                continue;
            }

            if (NormalizeUiLabel(text.text) == wanted)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets to true every boolean field or property, and turns on every Toggle, on the manager
    /// whose lowercased name contains both "challenge" and "moon" or both "detect" and "mod". Write
    /// failures for individual members are ignored.
    /// </summary>
    private static void ForceBooleanCompatibilityFieldsOn(SteamLobbyManager manager)
    {
        if (manager == null)
        {
            return;
        }

        Type type = manager.GetType();
        FieldInfo[] fields = type.GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            if (field == null)
            {
                continue;
            }

            string name = (field.Name ?? "").ToLowerInvariant();
            bool isChallenge = name.Contains("challenge") && name.Contains("moon");
            bool isMods = name.Contains("detect") && name.Contains("mod");
            if (!isChallenge && !isMods)
            {
                continue;
            }

            try
            {
                if (field.FieldType == typeof(bool))
                {
                    field.SetValue(manager, true);
                }
                else if (typeof(Toggle).IsAssignableFrom(field.FieldType))
                {
                    Toggle toggle = field.GetValue(manager) as Toggle;
                    if (toggle != null)
                    {
                        toggle.isOn = true;
                    }
                }
            }
            catch
            {
            }
        }

        PropertyInfo[] properties = type.GetProperties(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < properties.Length; i++)
        {
            PropertyInfo prop = properties[i];
            // Indexers and write-only properties are skipped because they cannot be read as a
            // single value.
            if (prop == null || prop.CanRead == false || prop.GetIndexParameters().Length != 0)
            {
                continue;
            }

            string name = (prop.Name ?? "").ToLowerInvariant();
            bool isChallenge = name.Contains("challenge") && name.Contains("moon");
            bool isMods = name.Contains("detect") && name.Contains("mod");
            if (!isChallenge && !isMods)
            {
                continue;
            }

            try
            {
                if (prop.PropertyType == typeof(bool) && prop.CanWrite)
                {
                    prop.SetValue(manager, true, null);
                }
                else if (typeof(Toggle).IsAssignableFrom(prop.PropertyType))
                {
                    Toggle toggle = prop.GetValue(manager, null) as Toggle;
                    if (toggle != null)
                    {
                        toggle.isOn = true;
                    }
                }
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// Returns the first transform with this exact name in a loaded scene. The order of
    /// FindObjectsOfTypeAll is not defined, so with several matches the choice is not fixed.
    /// </summary>
    private static Transform FindLoadedObjectByName(string objectName)
    {
        Transform[] all = Resources.FindObjectsOfTypeAll<Transform>();
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null || t.name != objectName)
            {
                continue;
            }

            if (t.gameObject.scene.IsValid() == false || t.gameObject.scene.isLoaded == false)
            {
                continue;
            }

            return t;
        }

        return null;
    }

    /// <summary>
    /// Walks up from the search field to an ancestor named "ListPanel". Failing that, it uses the
    /// parent of "ToggleChallengeSort"; otherwise null.
    /// </summary>
    private static Transform FindLobbyListPanel(SteamLobbyManager manager)
    {
        if (manager != null && manager.serverTagInputField != null)
        {
            Transform cursor = manager.serverTagInputField.transform;
            while (cursor != null)
            {
                if (string.Equals(cursor.name, "ListPanel", StringComparison.Ordinal))
                {
                    return cursor;
                }

                cursor = cursor.parent;
            }
        }

        Transform moonToggle = FindLoadedObjectByName("ToggleChallengeSort");
        if (moonToggle != null)
        {
            return moonToggle.parent;
        }

        return null;
    }

    /// <summary>
    /// True when any TMP or legacy text under the root, inactive ones included, matches after
    /// normalization.
    /// </summary>
    private static bool TransformContainsUiText(Transform root, string expectedText)
    {
        if (root == null)
        {
            return false;
        }

        string wanted = NormalizeUiLabel(expectedText);

        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text != null && NormalizeUiLabel(text.text) == wanted)
            {
                return true;
            }
        }

        Text[] legacyTexts = root.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < legacyTexts.Length; i++)
        {
            Text text = legacyTexts[i];
            if (text != null && NormalizeUiLabel(text.text) == wanted)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first direct child whose subtree contains the text, or null when the parent is
    /// null.
    /// </summary>
    private static Transform FindDirectChildContainingText(Transform parent, string expectedText)
    {
        if (parent == null)
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child != null && TransformContainsUiText(child, expectedText))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The root is deactivated before the deferred Destroy so it vanishes this frame.
    /// </summary>
    private static void DestroyUiRoot(Transform root, string description)
    {
        if (root == null)
        {
            return;
        }

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo("Removing vanilla lobby UI root '" + root.name + "' for " + description + ".");
        }

        root.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(root.gameObject);
    }

    /// <summary>
    /// Tries to destroy the "With detected mods" row and the challenge-moon toggle under the lobby
    /// list panel, after forcing their backing values on. The job counts as done only when both are
    /// destroyed in the same pass; otherwise it is tried again 0.5 s later.
    /// </summary>
    private static void RemoveCompatibilityUiCompletely(SteamLobbyManager manager)
    {
        if (manager == null || compatibilityControlsRemoved)
        {
            return;
        }

        ForceBooleanCompatibilityFieldsOn(manager);

        Transform listPanel = FindLobbyListPanel(manager);
        Transform moonRoot = null;
        if (listPanel != null)
        {
            moonRoot = listPanel.Find("ToggleChallengeSort");
        }

        if (moonRoot == null)
        {
            moonRoot = FindLoadedObjectByName("ToggleChallengeSort");
        }

        // A null listPanel simply yields no match here.
        Transform modsRoot = FindDirectChildContainingText(
            listPanel, "With detected mods");

        // Fall back to the loaded label and walk up to its immediate ListPanel child.
        if (modsRoot == null && listPanel != null)
        {
            // Falls back to a matching label anywhere in loaded scenes and climbs to its ancestor
            // directly under ListPanel. If the label is not under ListPanel, nothing is destroyed.
            Component label = FindCompatibilityLabelGlobal("With detected mods");
            if (label != null)
            {
                Transform cursor = label.transform;
                while (cursor != null &&
                       cursor.parent != null &&
                       cursor.parent != listPanel)
                {
                    cursor = cursor.parent;
                }

                if (cursor != null && cursor.parent == listPanel)
                {
                    modsRoot = cursor;
                }
            }
        }

        bool destroyedMods = modsRoot != null;
        bool destroyedMoon = moonRoot != null;
        if (destroyedMods)
        {
            DestroyUiRoot(modsRoot, "With detected mods");
        }
        if (destroyedMoon)
        {
            DestroyUiRoot(moonRoot, "With challenge moon");
        }

        detectedModsUiRemoved = destroyedMods;
        challengeMoonUiRemoved = destroyedMoon;

        if (destroyedMods && destroyedMoon)
        {
            compatibilityControlsRemoved = true;
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo("Both vanilla compatibility UI roots were removed directly from the lobby ListPanel.");
            }
        }
    }

    /// <summary>
    /// Forces the compatibility values on at every call, but searches for and removes their UI at
    /// most every 0.5 s, because that search scans all loaded objects.
    /// </summary>
    private static void ForceOnAndRemoveCompatibilityControls(SteamLobbyManager manager)
    {
        if (manager == null || compatibilityControlsRemoved)
        {
            return;
        }

        // Keep vanilla's runtime behavior satisfied even though its UI root is being removed.
        ForceBooleanCompatibilityFieldsOn(manager);

        if (Time.unscaledTime < nextCompatibilityUiSearchTime)
        {
            return;
        }

        nextCompatibilityUiSearchTime = Time.unscaledTime + 0.5f;
        RemoveCompatibilityUiCompletely(manager);
    }

    /// <summary>
    /// Copies the search field's anchors and pivot, then places the 155-pixel dropdown 8 pixels
    /// after the field's right edge, at the same height and right after it in sibling order. For
    /// example, a 300-wide field at x=0 with pivot 0.5 has its left edge at -150, so x = -150 + 300
    /// + 8 + 77.5 = 235.5.
    /// </summary>
    private static void PositionShowDropdownBesideSearch(TMP_InputField searchInput)
    {
        if (showDropdown == null || searchInput == null)
        {
            return;
        }

        RectTransform dropdownRect = showDropdown.GetComponent<RectTransform>();
        RectTransform searchRect = searchInput.GetComponent<RectTransform>();
        if (dropdownRect == null || searchRect == null)
        {
            return;
        }

        dropdownRect.anchorMin = searchRect.anchorMin;
        dropdownRect.anchorMax = searchRect.anchorMax;
        dropdownRect.pivot = searchRect.pivot;

        const float cloneWidth = 155f;
        const float gap = 8f;
        float x = searchRect.anchoredPosition.x -
            (searchRect.rect.width * searchRect.pivot.x) +
            searchRect.rect.width + gap + (cloneWidth * dropdownRect.pivot.x);
        dropdownRect.anchoredPosition = new Vector2(x, searchRect.anchoredPosition.y);
        dropdownRect.sizeDelta = new Vector2(cloneWidth, searchRect.rect.height);
        dropdownRect.SetSiblingIndex(searchRect.GetSiblingIndex() + 1);
    }

    /// <summary>
    /// One-time setup per manager: force compatibility values, remove the Refresh button, set the
    /// search placeholder, and create or find the Show dropdown. Once complete it returns
    /// immediately while the dropdown exists; if the dropdown was destroyed, setup runs once more.
    /// </summary>
    private static void EnsureLobbyBrowserControls(SteamLobbyManager manager)
    {
        if (manager == null || manager.serverTagInputField == null)
        {
            return;
        }

        int managerId = manager.GetInstanceID();
        if (browserControlsManagerInstanceId != managerId)
        {
            browserControlsManagerInstanceId = managerId;
            showDropdown = null;
            patchedShowDropdownList = null;
            compatibilityControlsRemoved = false;
            detectedModsUiRemoved = false;
            challengeMoonUiRemoved = false;
            nextCompatibilityUiSearchTime = -1f;
            browserControlsSetupComplete = false;
        }

        if (browserControlsSetupComplete)
        {
            if (showDropdown != null)
            {
                return;
            }

            // The cached wrapper was destroyed; rebuild once instead of reacquiring
            // and dirtying this setup every successful snapshot/backup refresh.
            browserControlsSetupComplete = false;
        }

        ForceOnAndRemoveCompatibilityControls(manager);

        TMP_InputField searchInput = manager.serverTagInputField;
        // A character limit of 0 lets TMP input fields accept text of any length.
        searchInput.characterLimit = 0;

        TMP_Text placeholder = searchInput.placeholder as TMP_Text;
        if (placeholder == null)
        {
            Transform placeholderTransform = searchInput.transform.Find("Text Area/Placeholder");
            if (placeholderTransform != null)
            {
                placeholder = placeholderTransform.GetComponent<TMP_Text>();
            }
        }

        if (placeholder != null && placeholder.text != "Search servers...")
        {
            placeholder.text = "Search servers...";
        }

        Transform browserRow = searchInput.transform.parent;
        if (browserRow == null)
        {
            return;
        }

        // The vanilla Refresh button is removed from the browser row.
        Transform refreshButton = browserRow.Find("RefreshButton");
        if (refreshButton != null)
        {
            refreshButton.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(refreshButton.gameObject);
        }

        if (showDropdown == null)
        {
            // A clone left in the row under the known name, for example after static state was
            // reset, is reused instead of cloning again.
            Transform existingClone = browserRow.Find(ShowDropdownName);
            if (existingClone != null)
            {
                showDropdown = existingClone.GetComponent<TMP_Dropdown>();
            }
        }

        if (showDropdown != null)
        {
            RefreshShowDropdownVisuals();
            PositionShowDropdownBesideSearch(searchInput);
            browserControlsSetupComplete = true;
            return;
        }

        Transform originalDropdown = browserRow.Find("Dropdown");
        if (originalDropdown == null)
        {
            return;
        }

        TMP_Dropdown originalTmp = originalDropdown.GetComponent<TMP_Dropdown>();
        if (originalTmp == null)
        {
            return;
        }

        // The Show menu starts as a copy of vanilla's "Dropdown" so it inherits that control's
        // look.
        GameObject cloneObject = UnityEngine.Object.Instantiate(originalDropdown.gameObject, browserRow);
        cloneObject.name = ShowDropdownName;

        showDropdown = cloneObject.GetComponent<TMP_Dropdown>();
        if (showDropdown == null)
        {
            UnityEngine.Object.Destroy(cloneObject);
            return;
        }

        // A fresh event drops any listeners copied with vanilla's dropdown, so selecting an item
        // can't trigger vanilla's handler.
        showDropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
        showDropdown.ClearOptions();
        var showLabels = new List<string>();
        for (int i = 0; i < ShowFilterBaseLabels.Length; i++)
        {
            showLabels.Add(GetShowMenuOptionLabel(i));
        }

        showDropdown.AddOptions(showLabels);
        // Option 0 is shown; RefreshShowDropdownVisuals then replaces the caption with the real
        // filter summary.
        showDropdown.SetValueWithoutNotify(0);
        RefreshShowDropdownVisuals();
        PositionShowDropdownBesideSearch(searchInput);
        localSearchDirty = true;

        browserControlsSetupComplete = true;
        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo("Lobby browser controls customized: Search servers placeholder, Refresh removed, multi-select Show menu added.");
        }
    }

    /// <summary>
    /// Pads the option list to the label count, relabels every option, resets the value to 0
    /// without notifying, and writes the summary caption. The caption is set after
    /// RefreshShownValue, which would otherwise show option 0's label. Any open popup is updated
    /// last.
    /// </summary>
    private static void RefreshShowDropdownVisuals()
    {
        if (showDropdown == null)
        {
            return;
        }

        while (showDropdown.options.Count < ShowFilterBaseLabels.Length)
        {
            showDropdown.options.Add(new TMP_Dropdown.OptionData(""));
        }

        for (int i = 0; i < ShowFilterBaseLabels.Length; i++)
        {
            showDropdown.options[i].text = GetShowMenuOptionLabel(i);
        }

        // The caption always shows the distinct filter state, not the popup item
        // currently under the pointer or keyboard highlight.
        showDropdown.SetValueWithoutNotify(0);
        showDropdown.RefreshShownValue();
        if (showDropdown.captionText != null)
        {
            showDropdown.captionText.text = GetShowDropdownCaption();
        }

        RefreshOpenShowSelectionMenuItems();
    }

    /// <summary>
    /// Reads the option index from TMP's item object names such as "Item 3: Blocked", walking up
    /// from the toggle until the dropdown itself. Returns -1 when no such name parses.
    /// </summary>
    private static int GetShowDropdownOptionIndex(Transform itemTransform)
    {
        for (Transform cursor = itemTransform; cursor != null; cursor = cursor.parent)
        {
            string name = cursor.name ?? "";
            if (name.StartsWith("Item ", StringComparison.OrdinalIgnoreCase))
            {
                int colon = name.IndexOf(':');
                // For example "Item 12: x" has its colon at index 7, giving "12". A name without a
                // colon uses everything after "Item ".
                string number = colon > 5
                    ? name.Substring(5, colon - 5)
                    : name.Substring(5);

                int parsed;
                if (int.TryParse(number.Trim(), out parsed))
                {
                    return parsed;
                }
            }

            if (cursor == showDropdown.transform)
            {
                break;
            }
        }

        return -1;
    }

    /// <summary>
    /// Draws a 2-pixel line from start to end as a rotated RawImage: centred at the midpoint, as
    /// long as the distance, turned by its angle. For example (-6,0) to (-2,-4) gives a centre of
    /// (-4,-2), a length of about 5.66 and -45°. An existing child with the name is reused.
    /// </summary>
    private static void ConfigureShowDropdownCheckLine(
        RectTransform parent,
        string name,
        Vector2 start,
        Vector2 end,
        Color color)
    {
        Transform existing = parent.Find(name);
        GameObject lineObject;
        if (existing != null)
        {
            lineObject = existing.gameObject;
        }
        else
        {
            lineObject = new GameObject(
                name, typeof(RectTransform), typeof(RawImage));
            lineObject.transform.SetParent(parent, false);
        }

        RectTransform rect = lineObject.GetComponent<RectTransform>();
        RawImage image = lineObject.GetComponent<RawImage>();

        Vector2 delta = end - start;
        float length = delta.magnitude;
        Vector2 middle = (start + end) * 0.5f;

        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = middle;
        rect.sizeDelta = new Vector2(length, 2f);
        rect.localRotation = Quaternion.Euler(
            0f,
            0f,
            Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);

        image.texture = Texture2D.whiteTexture;
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Replaces the item's own check graphic with a two-stroke check mark drawn on the right, in
    /// the item text's colour. The mark is shown only while the option is selected.
    /// </summary>
    private static void SetShowDropdownItemCheck(Toggle toggle, int optionIndex)
    {
        if (toggle == null)
        {
            return;
        }

        TMP_Text itemText = toggle.GetComponentInChildren<TMP_Text>(true);
        if (itemText != null)
        {
            itemText.text = GetShowMenuOptionLabel(optionIndex);
        }

        // Hide the dropdown's own check graphic; a custom check is drawn instead.
        if (toggle.graphic != null)
        {
            toggle.graphic.enabled = false;
        }

        Transform existingCheck = toggle.transform.Find("LobbyReworkSelectionCheck");
        GameObject checkObject;
        if (existingCheck != null)
        {
            checkObject = existingCheck.gameObject;
        }
        else
        {
            checkObject = new GameObject(
                "LobbyReworkSelectionCheck", typeof(RectTransform));
            checkObject.transform.SetParent(toggle.transform, false);
        }

        RectTransform checkRect = checkObject.GetComponent<RectTransform>();
        checkRect.anchorMin = new Vector2(1f, 0.5f);
        checkRect.anchorMax = new Vector2(1f, 0.5f);
        checkRect.pivot = new Vector2(1f, 0.5f);
        checkRect.anchoredPosition = new Vector2(-8f, 0f);
        checkRect.sizeDelta = new Vector2(14f, 14f);

        Color checkColor = itemText == null ? Color.white : itemText.color;
        ConfigureShowDropdownCheckLine(
            checkRect,
            "Short",
            new Vector2(-6f, 0f),
            new Vector2(-2f, -4f),
            checkColor);
        ConfigureShowDropdownCheckLine(
            checkRect,
            "Long",
            new Vector2(-2f, -4f),
            new Vector2(6f, 5f),
            checkColor);

        checkObject.SetActive(IsShowMenuOptionSelected(optionIndex));
    }

    /// <summary>
    /// Syncs every open popup item to the current selection without firing listeners. Item groups
    /// are removed so several items can be on at once.
    /// </summary>
    private static void RefreshOpenShowSelectionMenuItems()
    {
        if (showDropdown == null || patchedShowDropdownList == null)
        {
            return;
        }

        Toggle[] items = patchedShowDropdownList.GetComponentsInChildren<Toggle>(true);
        updatingShowDropdownItems = true;
        try
        {
            for (int i = 0; i < items.Length; i++)
            {
                Toggle item = items[i];
                if (item == null)
                {
                    continue;
                }

                int optionIndex = GetShowDropdownOptionIndex(item.transform);
                if (optionIndex < 0 || optionIndex >= ShowFilterBaseLabels.Length)
                {
                    continue;
                }

                // Remove vanilla's single-choice grouping so multiple type items may
                // be checked at the same time.
                item.group = null;
                item.SetIsOnWithoutNotify(IsShowMenuOptionSelected(optionIndex));
                SetShowDropdownItemCheck(item, optionIndex);
            }
        }
        finally
        {
            updatingShowDropdownItems = false;
        }
    }

    /// <summary>
    /// Patches the popup once per popup instance, and only while it is open or was patched before.
    /// Every item's listeners are replaced with one that toggles that filter option. The popup is
    /// looked up by TMP's child name "Dropdown List".
    /// </summary>
    private static void PatchOpenShowSelectionMenu()
    {
        if (showDropdown == null)
        {
            patchedShowDropdownList = null;
            return;
        }

        // Only inspect the popup while it is open.
        if (patchedShowDropdownList == null && showDropdown.IsExpanded == false)
        {
            return;
        }

        Transform listTransform = showDropdown.transform.Find("Dropdown List");
        if (listTransform == null)
        {
            patchedShowDropdownList = null;
            return;
        }

        GameObject listObject = listTransform.gameObject;
        if (patchedShowDropdownList == listObject)
        {
            return;
        }

        patchedShowDropdownList = listObject;
        Toggle[] items = listObject.GetComponentsInChildren<Toggle>(true);
        for (int i = 0; i < items.Length; i++)
        {
            Toggle item = items[i];
            if (item == null)
            {
                continue;
            }

            int optionIndex = GetShowDropdownOptionIndex(item.transform);
            if (optionIndex < 0 || optionIndex >= ShowFilterBaseLabels.Length)
            {
                continue;
            }

            item.group = null;
            // Runtime listeners on the item are removed, so a click only runs the toggle delegate
            // below.
            item.onValueChanged.RemoveAllListeners();
            int capturedIndex = optionIndex;
            item.onValueChanged.AddListener(delegate(bool unusedValue)
            {
                if (updatingShowDropdownItems)
                {
                    return;
                }

                ToggleShowMenuOption(capturedIndex);
            });
        }

        RefreshOpenShowSelectionMenuItems();
    }

    /// <summary>
    /// Caches the manager, makes sure the controls exist, and requests an immediate background
    /// query and full row reconciliation. The loading text is shown only before any lobby has been
    /// recorded this session.
    /// </summary>
    internal static void SuppressVanillaServerListReload(SteamLobbyManager manager)
    {
        if (manager != null)
        {
            cachedManager = manager;
        }

        EnsureLobbyBrowserControls(manager);

        // Run the background query on the next tick and force a full visible
        // reconciliation of the rows.
        nextQueryTime = -1f;
        uiScanRequested = true;

        if (manager != null && manager.serverListBlankText != null && States.Count == 0)
        {
            manager.serverListBlankText.text = "Loading server list...";
        }
    }

    /// <summary>
    /// Pushes known states onto whatever rows exist right now. Rows whose lobby has no state are
    /// left untouched.
    /// </summary>
    private static void ApplyKnownStatesToExistingSlots(SteamLobbyManager manager)
    {
        Dictionary<ulong, LobbySlot> existing = GetExistingSlots(manager);

        foreach (KeyValuePair<ulong, LobbySlot> pair in existing)
        {
            if (States.TryGetValue(pair.Key, out LobbyState state))
            {
                UpdateSlot(pair.Value, state);
            }
        }
    }

    /// <summary>
    /// Appends a row for a lobby vanilla did not draw. It uses the challenge prefab when the
    /// lobby's "chal" data is "t", names the row with AppendedRowPrefix plus the id, and places it
    /// one SlotSpacing below the lowest existing row. Returns null when no prefab or LobbySlot
    /// exists or anything throws.
    /// </summary>
    private static LobbySlot CreateSlot(SteamLobbyManager manager,
        LobbyState state,
        Dictionary<ulong, LobbySlot> existing)
    {
        try
        {
            GameObject prefab = SafeGetData(state.Lobby, "chal") == "t"
                ? manager.LobbySlotPrefabChallenge
                : manager.LobbySlotPrefab;

            if (prefab == null)
            {
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(prefab, manager.levelListContainer);
            clone.name = AppendedRowPrefix + state.LobbyId;

            RectTransform cloneRect = clone.GetComponent<RectTransform>();
            if (cloneRect != null)
            {
                cloneRect.anchoredPosition = new Vector2(0f, GetNextSlotY(existing));
            }

            LobbySlot slot = clone.GetComponentInChildren<LobbySlot>();
            if (slot == null)
            {
                // A clone without a LobbySlot can't be tracked, so it is destroyed immediately.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            slot.lobbyId = state.Lobby.Id;
            slot.thisLobby = state.Lobby;
            UpdateSlot(slot, state);

            Plugin.LogInfo($"Added new lobby slot without rebuilding list: {state.LobbyId}");
            return slot;
        }
        catch (Exception ex)
        {
            Plugin.LogWarning($"Could not append lobby {state.LobbyId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the lowest row Y minus SlotSpacing. For example rows at 0 and -42 give -84, and no
    /// rows gives 0.
    /// </summary>
    private static float GetNextSlotY(Dictionary<ulong, LobbySlot> existing)
    {
        bool found = false;
        float minY = 0f;

        foreach (KeyValuePair<ulong, LobbySlot> pair in existing)
        {
            LobbySlot slot = pair.Value;
            if (slot == null)
            {
                continue;
            }

            RectTransform rect = slot.GetComponent<RectTransform>();
            if (rect == null)
            {
                rect = slot.GetComponentInParent<RectTransform>();
            }

            if (rect == null)
            {
                continue;
            }

            float y = rect.anchoredPosition.y;
            if (!found || y < minY)
            {
                minY = y;
                found = true;
            }
        }

        if (!found)
        {
            return 0f;
        }

        return minY - SlotSpacing;
    }

    /// <summary>
    /// A missing configuration entry counts as enabled.
    /// </summary>
    private static bool LobbyInfoEnabled()
    {
        return Plugin.ShowLobbyInfo == null || Plugin.ShowLobbyInfo.Value;
    }

    private static Texture2D inspectCircleTexture;
    private static Sprite inspectCircleSprite;

    /// <summary>
    /// Builds once a 32×32 white ring sprite. A pixel is opaque when its distance from the centre
    /// (15.5, 15.5) is between 11.5 and 14.5. For example pixel (2,15) at 13.5 is in the ring and
    /// pixel (0,15) at about 15.5 is not. With 32 pixels per unit the sprite spans one unit.
    /// </summary>
    private static Sprite GetInspectCircleSprite()
    {
        if (inspectCircleSprite != null)
        {
            return inspectCircleSprite;
        }

        const int size = 32;
        inspectCircleTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "LobbyReworkInspectCircleTexture",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        float center = (size - 1) * 0.5f;
        float outerRadius = 14.5f;
        float innerRadius = 11.5f;
        Color transparent = new Color(1f, 1f, 1f, 0f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                bool ring = distance <= outerRadius && distance >= innerRadius;
                inspectCircleTexture.SetPixel(x, y, ring ? Color.white : transparent);
            }
        }

        inspectCircleTexture.Apply(false, false);
        inspectCircleSprite = Sprite.Create(
            inspectCircleTexture,
            new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f),
            size);
        inspectCircleSprite.name = "LobbyReworkInspectCircleSprite";
        return inspectCircleSprite;
    }

    private static Texture2D steamProfileTexture;
    private static Sprite steamProfileSprite;
    /// <summary>
    /// Width and height of the generated logo texture, one alpha byte per pixel.
    /// </summary>
    private const int SteamLogoTextureSize = 48;

    // Opacity-only 48x48 alpha mask of the Steam logo.
    private const string SteamLogoAlphaBase64 =
        "AAAAAAAAAAAAAAAAAAAAAQMEAQAAAAAAAAAAAAABBAMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEDAAAAABk8WW14eGxWNxYAAAABAwEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAwAAAD2My/T///////////HGhTYAAAADAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAECAAtozf/////9/Pv7+/v8/v/////GXwUAAgEAAAAAAAAAAAAAAAAAAAAAAAAAAwAAW9n///77/f7///////////78+/7//89QAAADAAAAAAAAAAAAAAAAAAAAAAAEABuw///7/f/////////////////////9/P//pBQABAAAAAAAAAAAAAAAAAAAAAQAQOT//P3///////////////////////////38/9w1AAQAAAAAAAAAAAAAAAAABABW+v/7///8+/3+/Pv+////////////////////+//0SQAEAAAAAAAAAAAAAAAEAFb//v3//v3//////////f////////////////////z/+kcAAwAAAAAAAAAAAAMAPfv9/f/+///EaTMqUaL4//3////////////////////9/vQyAAIAAAAAAAAAAgEY5//9//7992IAACIpAQAqzv/9/////////////////////P/eEAICAAAAAAAAAwCz//v///3+UQBt7P///5oEEtn+/f////////////////////v/pAADAAAAAAADAFb/+///+fyeAITccyksev/HATz+/f/////////////////////7/0cAAwAAAAEBCd7+/Pz8//8rB0QAAAAAAD3/eADK//z////////////////////8/tMFAgAAAAQAZv/4////2XYEAQAABAICBgC45QGK/Pr//////////////////////P9XAAQAAAEB0f//+7VSBwAAAAIBAAAABAOC/ABo//v9/////////////////////P7GAAIAAwBH/+OMLQAAAAMAAAAAAAAABgCn5gALhf//+/////////////////////79LgADAwBkag4AAAIDAQAAAAAAAAMDABv+igADAEXd//z+//////////////////v/fgAFAAAAAAAEAgAAAAAAAAEAAAAAP+bbDwECBAATpv///P////////////////z/wgACAAABBAEAAAAAAAEDAgADE3DT/7sbAAEAAAMAAGTy//v7+/3///////////7/7xAAAAAAAAAAAAACBAAAABoAAU9bLQAAAQAAAAABAwAqxP/////8/v/////////+/zEAAAAAAAAAAwMAAAhStPGqTBYAAAIBAAAAAAAAAAQABE1lltz///3////////8/08AAAAAAQQAAAAhfNj////////aEQIBAAAAAAAAAAIGAQAAAApl6v/9///////7/2QAAAEDAAAAQ6b0///9/P78/P3/oQAEAAAAAAAAAwAAAAAAAAAAI9T//f/////7/28AAAAAFmzM////+/3///////77/1QAAwAAAAADAB+M0+LHcQoAABvm/f3////7/2oAASSX6v///fz+///////////9/esYAQIAAAIAU/v8tZ3D/90pAgBR//z////7/1wAAG7///z9/////////////////P+yAAQAAwA3/7IUAAAAKtzjEAIAy//8///8/0gAAEf8+/////////////////////v/ZQAEAgDQ2AEABAQEABn8jAAAc//7/////ywAACL7//7///////////////////788yUAACH/XAAFAAAABgCa7QMAP//9//7/6w0AAQPZ//3////////////////////8/7sCAEX9LAECAAAABAFg/xQALf////z/vQACBACa/vv////////////////////9/uUKAD7/NQIDAAAABAJv/AwANP/+//v/eQAFAwBH//3////////////////////+//UdABH+iAAHAQECBQDEzgABVP/8//78KwACAQEG3f79/////////////////////P9WAQCW/y4AAAAAAFr/UgAAmP/7/P7CAAIAAAQAcv/7/////////////////////P+/AAMMzf1rGgskiP+bAAIS7P/+/P9UAAQAAAEBDub9/f////////////////////3/VwAEEKX///j//X0ABwCX//z8/tEEAgAAAAADAGL/+/////////////////////798TMAAQAkYHRUFQADAGX//P/7/0YAAwAAAAAAAwG+//z////////////////////+/+5PAAAAAAAAAAABef/9//v/pAADAAAAAAAAAgEe7f79/////////////////////f//qkIOAAAAF1fH//3//P/dEAICAAAAAAAAAAMAR/78/f////////////////////7+///lxr3M7v///P/9/vUxAAIAAAAAAAAAAAAEAF7//f3//////////////////////P7///////z9//z/+0kAAwAAAAAAAAAAAAAABABf/f/7///////////////////////9/Pz9/v//+//1SgAEAAAAAAAAAAAAAAAAAAQARun/+/3///////////////////////////38/902AAQAAAAAAAAAAAAAAAAAAAAEACC0///7/f/////////////////////9/P//pxUABAAAAAAAAAAAAAAAAAAAAAAAAwAAX9v///77/f7///////////79+/7//9JTAAADAAAAAAAAAAAAAAAAAAAAAAAAAAICAAxrz//////9+/v7+/v8/f/////JYgYAAgEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAwAAAkCOzfT///////////TKiDkAAAADAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEDAAAAABo9W3B8fHBZOxkAAAAAAwEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQMEAAAAAAAAAAAAAAABBAMAAAAAAAAAAAAAAAAAAAAA";

    /// <summary>
    /// Builds the logo sprite once from the embedded alpha bytes: each byte becomes the alpha of a
    /// white pixel, in SetPixels32 order starting bottom-left. Missing bytes become transparent and
    /// extra bytes beyond 48×48 = 2304 are ignored.
    /// </summary>
    internal static Sprite GetSteamProfileSprite()
    {
        if (steamProfileSprite != null)
        {
            return steamProfileSprite;
        }

        byte[] alpha = Convert.FromBase64String(SteamLogoAlphaBase64);
        const int textureArea = SteamLogoTextureSize * SteamLogoTextureSize;
        Color32[] pixels = new Color32[textureArea];
        int opaqueBytes = Mathf.Min(alpha.Length, textureArea);
        for (int i = 0; i < opaqueBytes; i++)
        {
            pixels[i] = new Color32(255, 255, 255, alpha[i]);
        }

        for (int i = opaqueBytes; i < textureArea; i++)
        {
            pixels[i] = new Color32(255, 255, 255, 0);
        }

        steamProfileTexture = new Texture2D(
            SteamLogoTextureSize,
            SteamLogoTextureSize,
            TextureFormat.RGBA32,
            false)
        {
            name = "LobbyReworkSteamProfileTexture",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        steamProfileTexture.SetPixels32(pixels);
        steamProfileTexture.Apply(false, false);

        steamProfileSprite = Sprite.Create(
            steamProfileTexture,
            new Rect(0f, 0f, SteamLogoTextureSize, SteamLogoTextureSize),
            new Vector2(0.5f, 0.5f),
            SteamLogoTextureSize);
        steamProfileSprite.name = "LobbyReworkSteamProfileSprite";
        return steamProfileSprite;
    }

    /// <summary>
    /// Opens the Steam overlay's user dialog for this id. If that throws, it logs and opens the
    /// user's public profile page in the system browser instead. A zero id does nothing.
    /// </summary>
    internal static void OpenSteamProfile(ulong steamId)
    {
        if (steamId == 0)
        {
            return;
        }

        try
        {
            SteamFriends.OpenUserOverlay(
                new SteamId { Value = steamId },
                "steamid");
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                $"Could not open Steam overlay profile {steamId}: {ex.Message}");
            // Fall back to the public Steam Community profile page.
            Application.OpenURL(
                "https://steamcommunity.com/profiles/" +
                steamId.ToString());
        }
    }

    /// <summary>
    /// Keeps the first inspect icon found under the row and destroys any further copies, then
    /// caches the survivor and points it at this lobby.
    /// </summary>
    private static void CacheAndCleanInspectControls(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        Transform root = GetLobbyRowRoot(state.Slot, container);
        if (root == null)
        {
            return;
        }

        LobbyInspectHover canonical = null;
        LobbyInspectHover[] hovers = root.GetComponentsInChildren<LobbyInspectHover>(true);
        for (int i = 0; i < hovers.Length; i++)
        {
            LobbyInspectHover hover = hovers[i];
            if (hover == null || hover.gameObject.name != InspectIconName)
            {
                continue;
            }

            if (canonical == null)
            {
                canonical = hover;
            }
            else
            {
                hover.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(hover.gameObject);
            }
        }

        state.CachedInspectHover = canonical;
        if (canonical != null)
        {
            canonical.LobbyId = state.LobbyId;
        }
    }

    /// <summary>
    /// Removes the inspect icon and its tooltip when lobby info is disabled. Otherwise it builds
    /// the row's top-right ring icon with an "i", plus a hidden tooltip panel, and wires the hover
    /// components. An existing cached icon is only repointed at this lobby.
    /// </summary>
    private static void EnsureLobbyInspectControl(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        if (!LobbyInfoEnabled())
        {
            if (state.CachedInspectHover != null)
            {
                if (state.CachedInspectHover.TooltipRoot != null)
                {
                    state.CachedInspectHover.TooltipRoot.SetActive(false);
                    UnityEngine.Object.Destroy(
                        state.CachedInspectHover.TooltipRoot);
                }

                state.CachedInspectHover.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(
                    state.CachedInspectHover.gameObject);
                state.CachedInspectHover = null;
            }

            return;
        }

        if (state.CachedInspectHover != null)
        {
            state.CachedInspectHover.LobbyId = state.LobbyId;
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        RectTransform row = GetLobbyRowRoot(state.Slot, container) as RectTransform;
        if (row == null)
        {
            return;
        }

        GameObject iconObject = new GameObject(InspectIconName);
        iconObject.transform.SetParent(row, false);
        Image icon = iconObject.AddComponent<Image>();
        RectTransform iconRect = icon.rectTransform;
        iconRect.anchorMin = new Vector2(1f, 1f);
        iconRect.anchorMax = new Vector2(1f, 1f);
        iconRect.pivot = new Vector2(1f, 1f);
        // The 10-pixel icon sits 5 pixels in from the row's right edge and 4 down from its top.
        iconRect.anchoredPosition = new Vector2(-5f, -4f);
        iconRect.sizeDelta = new Vector2(10f, 10f);
        icon.sprite = GetInspectCircleSprite();
        icon.color = GetNormalLobbyAccentColor(state);
        icon.raycastTarget = true;

        GameObject letterObject = new GameObject("LobbyReworkInspectI");
        letterObject.transform.SetParent(iconRect, false);
        TextMeshProUGUI letter = letterObject.AddComponent<TextMeshProUGUI>();
        RectTransform letterRect = letter.rectTransform;
        letterRect.anchorMin = Vector2.zero;
        letterRect.anchorMax = Vector2.one;
        letterRect.offsetMin = Vector2.zero;
        letterRect.offsetMax = Vector2.zero;
        letter.text = "i";
        letter.alignment = TextAlignmentOptions.Center;
        letter.fontSize = 7f;
        letter.fontStyle = FontStyles.Bold;
        letter.color = GetNormalLobbyAccentColor(state);
        letter.raycastTarget = false;
        if (state.Slot.LobbyName != null)
        {
            letter.font = state.Slot.LobbyName.font;
        }

        GameObject tooltipObject = new GameObject(InspectTooltipName);
        tooltipObject.transform.SetParent(row, false);
        Image tooltipImage = tooltipObject.AddComponent<Image>();
        RectTransform tooltipRect = tooltipImage.rectTransform;
        tooltipRect.anchorMin = new Vector2(1f, 1f);
        tooltipRect.anchorMax = new Vector2(1f, 1f);
        tooltipRect.pivot = new Vector2(0f, 1f);
        // The tooltip's top-left corner sits 6 pixels right of the row's top-right corner, so the
        // panel extends outside the row.
        tooltipRect.anchoredPosition = new Vector2(6f, -2f);
        tooltipRect.sizeDelta = new Vector2(150f, 48f);
        tooltipImage.color = new Color(0.035f, 0.02f, 0.012f, 0.97f);
        // Non-maskable graphics ignore parent masks, so the list's scroll mask doesn't clip the
        // tooltip.
        tooltipImage.maskable = false;
        tooltipImage.raycastTarget = true;

        Outline outline = tooltipObject.AddComponent<Outline>();
        outline.effectColor = GetNormalLobbyAccentColor(state);
        outline.effectDistance = new Vector2(1f, -1f);
        outline.useGraphicAlpha = true;

        GameObject textObject = new GameObject(InspectTooltipTextName);
        textObject.transform.SetParent(tooltipRect, false);
        TextMeshProUGUI tooltipText = textObject.AddComponent<TextMeshProUGUI>();
        RectTransform textRect = tooltipText.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(10f, 7f);
        textRect.offsetMax = new Vector2(-10f, -7f);
        tooltipText.alignment = TextAlignmentOptions.TopLeft;
        tooltipText.enableWordWrapping = false;
        tooltipText.overflowMode = TextOverflowModes.Overflow;
        tooltipText.richText = true;
        tooltipText.maskable = false;
        tooltipText.raycastTarget = false;
        tooltipText.fontSize = 10.5f;
        tooltipText.color = new Color(0.88f, 0.86f, 0.8f, 1f);
        if (state.Slot.LobbyName != null)
        {
            tooltipText.font = state.Slot.LobbyName.font;
        }

        LobbyInspectHover hover = iconObject.AddComponent<LobbyInspectHover>();
        hover.LobbyId = state.LobbyId;
        hover.TooltipRoot = tooltipObject;
        hover.TooltipRect = tooltipRect;
        hover.TooltipText = tooltipText;

        LobbyInspectTooltipHover tooltipHover =
            tooltipObject.AddComponent<LobbyInspectTooltipHover>();
        tooltipHover.Owner = hover;

        tooltipObject.SetActive(false);
        state.CachedInspectHover = hover;
    }

    /// <summary>
    /// Binds a state to a row. It does nothing for the same slot instance; otherwise it drops old
    /// caches, records every graphic and its current colour, finds the Join button, removes
    /// duplicate overlays and labels, ensures the inspect icon, and clears every applied
    /// fingerprint so the next UpdateSlot redraws everything.
    /// </summary>
    private static void AttachSlot(LobbyState state, LobbySlot slot)
    {
        if (state == null || slot == null)
        {
            return;
        }

        int slotId = slot.GetInstanceID();
        if (state.Slot == slot && state.CachedSlotInstanceId == slotId)
        {
            return;
        }

        ReleaseUiCache(state);

        state.Slot = slot;
        state.CachedSlotInstanceId = slotId;
        state.CachedGraphics = slot.GetComponentsInChildren<Graphic>(true);
        // These colours are the baseline that friend highlighting recolours from and returns to.
        state.CachedOriginalGraphicColors = new Color[state.CachedGraphics.Length];
        for (int i = 0; i < state.CachedGraphics.Length; i++)
        {
            Graphic graphic = state.CachedGraphics[i];
            state.CachedOriginalGraphicColors[i] = graphic == null ? Color.white : graphic.color;
        }

        state.CachedJoinButton = FindJoinButton(slot);
        // The Join button's original interactable value is captured later, on the first
        // ApplyLobbyVisualState.
        state.HasOriginalJoinInteractable = false;
        state.OriginalJoinInteractable = true;
        CacheAndCleanInvalidOverlays(state);
        CacheAndCleanFriendOverlays(state);
        CacheHostNameLabel(state);
        CacheFriendsLabel(state);
        CacheAndCleanInspectControls(state);
        EnsureLobbyInspectControl(state);
        state.UnicodeFallbackApplied = false;
        state.VisualStateInitialized = false;
        state.AppliedName = null;
        state.AppliedHostName = null;
        state.AppliedFriendsText = null;
        state.AppliedShowHostName = false;
        state.AppliedShowFriends = false;
        state.AppliedMemberCount = int.MinValue;
        state.AppliedMaxMembers = int.MinValue;
    }

    private static void ReleaseUiCache(LobbyState state)
    {
        if (state == null)
        {
            return;
        }

        // State owns logical lobby identity, not the recycled UI wrapper.
        // Drop every wrapper-derived reference so an old canvas/controller
        // pointer can never survive row destruction or slot reuse.
        state.CachedGraphics = null;
        state.CachedOriginalGraphicColors = null;
        state.CachedJoinButton = null;
        state.CachedInvalidOverlay = null;
        state.CachedFriendOverlay = null;
        state.CachedHostNameText = null;
        state.CachedFriendsText = null;
        state.CachedInspectHover = null;
        state.HasOriginalJoinInteractable = false;
        state.OriginalJoinInteractable = true;
        state.CachedSlotInstanceId = 0;
        state.UnicodeFallbackApplied = false;
        state.VisualStateInitialized = false;
        state.AppliedInvalid = false;
        state.AppliedBlockedHost = false;
        state.AppliedFriendHighlight = false;
        state.AppliedName = null;
        state.AppliedHostName = null;
        state.AppliedFriendsText = null;
        state.AppliedShowHostName = false;
        state.AppliedShowFriends = false;
        // int.MinValue never equals a real count, so the next UpdateSlot always rewrites the
        // player-count text.
        state.AppliedMemberCount = int.MinValue;
        state.AppliedMaxMembers = int.MinValue;
    }

    /// <summary>
    /// Keeps the first invalid overlay under the row, destroys any extras, and caches the survivor
    /// or null.
    /// </summary>
    private static void CacheAndCleanInvalidOverlays(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        Transform root = GetLobbyRowRoot(state.Slot, container);
        if (root == null)
        {
            return;
        }

        Image firstOverlay = null;
        Image[] overlays = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < overlays.Length; i++)
        {
            Image overlay = overlays[i];
            if (overlay == null || overlay.gameObject.name != InvalidOverlayName)
            {
                continue;
            }

            if (firstOverlay == null)
            {
                firstOverlay = overlay;
            }
            else
            {
                overlay.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(overlay.gameObject);
                if (Plugin.LoggingEnabled)
                {
                    Plugin.LogInfo($"Removed duplicate invalid overlay from lobby {state.LobbyId}.");
                }
            }
        }

        state.CachedInvalidOverlay = firstOverlay;
    }

    /// <summary>
    /// Same as the invalid-overlay pass, for the friend overlay.
    /// </summary>
    private static void CacheAndCleanFriendOverlays(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        Transform root = GetLobbyRowRoot(state.Slot, container);
        if (root == null)
        {
            return;
        }

        Image firstOverlay = null;
        Image[] overlays = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < overlays.Length; i++)
        {
            Image overlay = overlays[i];
            if (overlay == null || overlay.gameObject.name != FriendOverlayName)
            {
                continue;
            }

            if (firstOverlay == null)
            {
                firstOverlay = overlay;
            }
            else
            {
                overlay.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(overlay.gameObject);
            }
        }

        state.CachedFriendOverlay = firstOverlay;
    }

    /// <summary>
    /// Keeps the first host-name label under the row, destroys extras, and caches the survivor or
    /// null.
    /// </summary>
    private static void CacheHostNameLabel(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        Transform root = GetLobbyRowRoot(state.Slot, container);
        if (root == null)
        {
            return;
        }

        TMP_Text firstLabel = null;
        TMP_Text[] labels = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text label = labels[i];
            if (label == null || label.gameObject.name != HostNameLabelName)
            {
                continue;
            }

            if (firstLabel == null)
            {
                firstLabel = label;
            }
            else
            {
                label.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(label.gameObject);
            }
        }

        state.CachedHostNameText = firstLabel;
    }

    /// <summary>
    /// Keeps the first friends label under the row, destroys extras, and caches the survivor or
    /// null.
    /// </summary>
    private static void CacheFriendsLabel(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        Transform root = GetLobbyRowRoot(state.Slot, container);
        if (root == null)
        {
            return;
        }

        TMP_Text firstLabel = null;
        TMP_Text[] labels = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text label = labels[i];
            if (label == null || label.gameObject.name != FriendsLabelName)
            {
                continue;
            }

            if (firstLabel == null)
            {
                firstLabel = label;
            }
            else
            {
                label.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(label.gameObject);
            }
        }

        state.CachedFriendsText = firstLabel;
    }

    /// <summary>
    /// Pushes one state onto its row. It attaches the slot, removes the row if the lobby has been
    /// invalid long enough, then writes the name (at most 40 characters) and player count only when
    /// they changed. Colours and the Join button change only when validity, block or highlight
    /// changed. Labels and the inspect icon are updated every call.
    /// </summary>
    private static void UpdateSlot(LobbySlot slot, LobbyState state)
    {
        if (slot == null || state == null)
        {
            return;
        }

        AttachSlot(state, slot);

        if (ShouldRemove(state))
        {
            if (!state.Removed)
            {
                state.Removed = true;
                Plugin.LogInfo(
                    $"Removing lobby {state.LobbyId} after " +
                    $"{GetInvalidRemoveDelay():0.###} seconds continuously invalid: {state.Reason}");
                // RemoveLobbyRowAndReflow destroys the row and clears state.Slot. Removed then
                // keeps ApplySnapshotToUi from appending it again while the lobby stays invalid.
                RemoveLobbyRowAndReflow(state, slot);
            }

            return;
        }

        slot.lobbyId = state.Lobby.Id;
        slot.thisLobby = state.Lobby;

        string safeName = state.Name ?? "";
        // For example a 55-character name is cut to its first 40 characters.
        if (safeName.Length > 40)
        {
            safeName = safeName.Substring(0, 40);
        }

        if (!state.UnicodeFallbackApplied)
        {
            // Done once per attachment, since the fallback is added to font assets, not to this
            // row.
            ApplyUnicodeFallbacks(state);
            state.UnicodeFallbackApplied = true;
        }

        if (slot.LobbyName != null && state.AppliedName != safeName)
        {
            slot.LobbyName.text = safeName;
            state.AppliedName = safeName;
        }

        int memberCount = state.Lobby.MemberCount;
        int maxMembers = state.Lobby.MaxMembers;
        if (slot.playerCount != null && (state.AppliedMemberCount != memberCount || state.AppliedMaxMembers != maxMembers))
        {
            // For example "3 / 4".
            slot.playerCount.text = $"{memberCount} / {maxMembers}";
            state.AppliedMemberCount = memberCount;
            state.AppliedMaxMembers = maxMembers;
        }

        bool blockedVisual = BlockedHostVisualEnabled(state);
        // A blocked host counts as invalid for colours and Join, even when its lobby is otherwise
        // joinable.
        bool effectiveInvalid = state.Invalid || blockedVisual;
        // A blocked host or invalid lobby wins over the friend highlight.
        bool friendHighlight = FriendHighlightEnabled(state) && !effectiveInvalid;

        // Recolor cached graphics only when one of the three visual states
        // changes, not on every 0.125s snapshot.
        if (!state.VisualStateInitialized ||
            state.AppliedInvalid != state.Invalid ||
            state.AppliedBlockedHost != blockedVisual ||
            state.AppliedFriendHighlight != friendHighlight)
        {
            ApplyLobbyVisualState(state, effectiveInvalid, friendHighlight, state.LobbyId);
            state.AppliedInvalid = state.Invalid;
            state.AppliedBlockedHost = blockedVisual;
            state.AppliedFriendHighlight = friendHighlight;
            state.VisualStateInitialized = true;

            if (Plugin.LoggingEnabled && blockedVisual)
            {
                Plugin.LogInfo($"Blocked host lobby {state.LobbyId} kept visible with Join disabled.");
            }
            else if (Plugin.LoggingEnabled && friendHighlight)
            {
                Plugin.LogInfo($"Friend lobby {state.LobbyId} highlighted green.");
            }
        }

        UpdateHostNameDisplay(state);
        UpdateFriendsDisplay(state);
        EnsureLobbyInspectControl(state);
        RefreshLobbyInspect(state);
    }

    /// <summary>
    /// Adds the fallback font to the fallback table of each text's font asset. That table belongs
    /// to the shared asset, so every text using the same font gains the fallback. The Contains
    /// check keeps it from being added twice.
    /// </summary>
    private static void ApplyUnicodeFallbacks(LobbyState state)
    {
        if (state == null || state.CachedGraphics == null)
        {
            return;
        }

        TMP_FontAsset fallback = GetUnicodeFallbackFont();
        if (fallback == null)
        {
            return;
        }

        for (int i = 0; i < state.CachedGraphics.Length; i++)
        {
            TMP_Text text = state.CachedGraphics[i] as TMP_Text;
            if (text == null || text.font == null)
            {
                continue;
            }

            List<TMP_FontAsset> fallbacks = text.font.fallbackFontAssetTable;
            if (fallbacks == null)
            {
                fallbacks = new List<TMP_FontAsset>();
                text.font.fallbackFontAssetTable = fallbacks;
            }

            if (!fallbacks.Contains(fallback))
            {
                fallbacks.Add(fallback);
                text.SetAllDirty();
            }
        }
    }

    /// <summary>
    /// The fallback font in use, the OS font it was built from (kept so Shutdown can destroy it),
    /// and a failure counter that disables the search after MaxUnicodeFallbackFailures.
    /// </summary>
    private static TMP_FontAsset unicodeFallbackFont;
    private static Font unicodeFallbackSourceFont;
    private static int unicodeFallbackFailureCount;
    private static bool unicodeFallbackDisabled;
    private const int MaxUnicodeFallbackFailures = 3;

    /// <summary>
    /// Returns the cached fallback, or null once disabled. Otherwise it first accepts any loaded
    /// TMP font asset, except one excluded by name, that reports a fixed code point. Then it tries
    /// to build a dynamic asset from a fixed list of OS fonts, stopping after three failures in
    /// total across all calls. For example, two OS fonts failing and a third succeeding still
    /// enables the fallback.
    /// </summary>
    private static TMP_FontAsset GetUnicodeFallbackFont()
    {
        if (unicodeFallbackFont != null)
        {
            return unicodeFallbackFont;
        }

        if (unicodeFallbackDisabled)
        {
            return null;
        }

        // Prefer a real TMP font that Unity has already loaded.
        try
        {
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < fonts.Length; i++)
            {
                TMP_FontAsset candidate = fonts[i];
                if (candidate == null || candidate.name == "3270-Regular SDF")
                {
                    continue;
                }

                if (candidate.HasCharacter(0x55B5))
                {
                    unicodeFallbackFont = candidate;
                    Plugin.LogInfo("Using loaded TMP Unicode fallback font: " + candidate.name);
                    return unicodeFallbackFont;
                }
            }
        }
        catch (Exception ex)
        {
            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo("Loaded TMP fallback search failed: " + ex.Message);
            }
        }

        // Otherwise create one dynamic font asset from an installed OS font.
        string[] sourceFonts =
        {
            "Microsoft YaHei",
            "Microsoft JhengHei",
            "Meiryo",
            "Yu Gothic UI",
            "Malgun Gothic"
        };

        for (int i = 0; i < sourceFonts.Length &&
            unicodeFallbackFailureCount < MaxUnicodeFallbackFailures; i++)
        {
            string sourceFont = sourceFonts[i];
            Font osFont = null;
            try
            {
                // 32 is the point size requested from the OS font.
                osFont = Font.CreateDynamicFontFromOSFont(sourceFont, 32);
                if (osFont == null)
                {
                    RecordUnicodeFallbackFailure(
                        sourceFont,
                        "Unity returned no OS font.");
                    continue;
                }

                TMP_FontAsset created = TMP_FontAsset.CreateFontAsset(osFont);
                if (created == null)
                {
                    UnityEngine.Object.Destroy(osFont);
                    RecordUnicodeFallbackFailure(
                        sourceFont,
                        "TextMeshPro could not create a font asset.");
                    continue;
                }

                created.name = "LobbyReworkUnicodeFallback";
                // Multi-atlas mode lets the dynamic font add atlas textures as new glyphs arrive
                // instead of running out of space in one.
                created.isMultiAtlasTexturesEnabled = true;
                unicodeFallbackSourceFont = osFont;
                unicodeFallbackFont = created;
                Plugin.LogInfo("Unicode lobby-font fallback enabled using " + sourceFont + ".");
                return unicodeFallbackFont;
            }
            catch (Exception ex)
            {
                if (osFont != null)
                {
                    UnityEngine.Object.Destroy(osFont);
                }

                RecordUnicodeFallbackFailure(sourceFont, ex.Message);
            }
        }

        if (unicodeFallbackFailureCount >= MaxUnicodeFallbackFailures)
        {
            DisableUnicodeFallbackForSession();
        }

        return null;
    }

    /// <summary>
    /// Counts a failed attempt, logs it, and disables the search once the count reaches the
    /// maximum.
    /// </summary>
    private static void RecordUnicodeFallbackFailure(
        string fontName,
        string reason)
    {
        unicodeFallbackFailureCount++;
        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo(
                $"Unicode fallback attempt {unicodeFallbackFailureCount}/" +
                $"{MaxUnicodeFallbackFailures} failed for {fontName}: {reason}");
        }

        if (unicodeFallbackFailureCount >= MaxUnicodeFallbackFailures)
        {
            DisableUnicodeFallbackForSession();
        }
    }

    /// <summary>
    /// Disables the search for the session and warns once; Shutdown resets the flag.
    /// </summary>
    private static void DisableUnicodeFallbackForSession()
    {
        if (unicodeFallbackDisabled)
        {
            return;
        }

        unicodeFallbackDisabled = true;
        Plugin.LogWarning(
            $"Unicode font fallback disabled for this session after " +
            $"{unicodeFallbackFailureCount} failed attempts.");
    }

    /// <summary>
    /// Heuristic for the row's orange elements: clearly saturated (channel spread at least 0.12),
    /// red at least 0.45, green between 0.16 and 0.82, blue at most 0.38, and red above 1.35 times
    /// blue. For example (1, 0.397, 0) matches, while white or grey fails the spread test.
    /// </summary>
    private static bool LooksLikeVanillaOrange(Color color)
    {
        float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        float min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        if ((max - min) < 0.12f)
        {
            return false;
        }

        return color.r >= 0.45f &&
               color.g >= 0.16f &&
               color.g <= 0.82f &&
               color.b <= 0.38f &&
               color.r > (color.b * 1.35f);
    }

    /// <summary>
    /// The name text's colour as captured at attach time, falling back to its current colour.
    /// Without a slot or name text it returns a default orange.
    /// </summary>
    private static Color GetNormalLobbyAccentColor(LobbyState state)
    {
        if (state != null && state.Slot != null && state.Slot.LobbyName != null)
        {
            TMP_Text lobbyNameText = state.Slot.LobbyName;
            if (state.CachedGraphics != null && state.CachedOriginalGraphicColors != null)
            {
                int count = Mathf.Min(state.CachedGraphics.Length, state.CachedOriginalGraphicColors.Length);
                for (int i = 0; i < count; i++)
                {
                    Graphic graphic = state.CachedGraphics[i];
                    if (graphic != null && graphic == lobbyNameText)
                    {
                        return state.CachedOriginalGraphicColors[i];
                    }
                }
            }

            return lobbyNameText.color;
        }

        return new Color(1f, 0.397f, 0f, 1f);
    }

    /// <summary>
    /// Both overlays are tinted at 18% opacity, so the row stays readable underneath.
    /// </summary>
    private static readonly Color FriendOverlayColor = new Color(0.08f, 0.8f, 0.18f, 0.18f);
    private static readonly Color InvalidOverlayColor = new Color(0.95f, 0.08f, 0.08f, 0.18f);
    // Slightly bolder, more recognizable green on the dark lobby rows.
    private static readonly Color FriendAccentColor = new Color(0.18f, 0.92f, 0.24f, 1f);

    /// <summary>
    /// Swaps in the friend green while keeping the original alpha, so partly transparent elements
    /// stay as transparent.
    /// </summary>
    private static Color MakeFriendGreen(Color original)
    {
        Color green = FriendAccentColor;
        green.a = original.a;
        return green;
    }

    /// <summary>
    /// With the highlight on, every cached graphic whose original colour looks orange turns green
    /// and the rest keep their original colour. With it off, all graphics return to their
    /// originals. The host and friends labels follow the same choice.
    /// </summary>
    private static void ApplyFriendAccentColors(LobbyState state, bool friendHighlight)
    {
        if (state == null || state.CachedGraphics == null || state.CachedOriginalGraphicColors == null)
        {
            return;
        }

        int count = Mathf.Min(state.CachedGraphics.Length, state.CachedOriginalGraphicColors.Length);
        for (int i = 0; i < count; i++)
        {
            Graphic graphic = state.CachedGraphics[i];
            if (graphic == null)
            {
                continue;
            }

            Color original = state.CachedOriginalGraphicColors[i];
            graphic.color = friendHighlight && LooksLikeVanillaOrange(original) ? MakeFriendGreen(original) : original;
        }

        Color normalLabelColor = friendHighlight ? FriendAccentColor : GetNormalLobbyAccentColor(state);
        if (state.CachedHostNameText != null)
        {
            state.CachedHostNameText.color = normalLabelColor;
        }

        if (state.CachedFriendsText != null)
        {
            state.CachedFriendsText.color = normalLabelColor;
        }
    }

    /// <summary>
    /// Applies the three visual states to a row: removes a child named LobbyPrecheckXMarker if
    /// present, sets Join to its original interactable value unless disabled, and toggles the
    /// friend and invalid overlays before recolouring.
    /// </summary>
    private static void ApplyLobbyVisualState(LobbyState state, bool disabled, bool friendHighlight, ulong lobbyId)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        Transform marker = state.Slot.transform.Find("LobbyPrecheckXMarker");
        if (marker != null)
        {
            UnityEngine.Object.Destroy(marker.gameObject);
        }

        Button joinButton = state.CachedJoinButton;
        if (joinButton != null)
        {
            if (!state.HasOriginalJoinInteractable)
            {
                state.OriginalJoinInteractable = joinButton.interactable;
                state.HasOriginalJoinInteractable = true;
            }

            // For example, a Join button that was originally not interactable stays disabled even
            // for a valid lobby.
            joinButton.interactable = !disabled && state.OriginalJoinInteractable;
        }
        else if (disabled)
        {
            Plugin.LogWarning($"Could not find JoinButton for lobby {lobbyId}.");
        }

        SetFriendOverlay(state, friendHighlight);
        SetInvalidOverlay(state, disabled);
        ApplyFriendAccentColors(state, friendHighlight);
    }

    /// <summary>
    /// Creates the full-row red overlay only when it first needs to be visible, and otherwise just
    /// shows or hides the cached one. It is moved to the last sibling when shown so it draws over
    /// the row. Duplicates are cleaned on each call.
    /// </summary>
    private static void SetInvalidOverlay(LobbyState state, bool visible)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        RectTransform root = GetLobbyRowRoot(state.Slot, container) as RectTransform;
        if (root == null)
        {
            return;
        }

        CacheAndCleanInvalidOverlays(state);

        Image overlay = state.CachedInvalidOverlay;
        if (overlay == null && visible)
        {
            GameObject overlayObject = new GameObject(InvalidOverlayName);
            overlayObject.transform.SetParent(root, false);
            overlay = overlayObject.AddComponent<Image>();
            state.CachedInvalidOverlay = overlay;

            RectTransform overlayRect = overlay.rectTransform;
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlay.raycastTarget = false;

            if (Plugin.LoggingEnabled)
            {
                Plugin.LogInfo($"Created invalid overlay for lobby {state.LobbyId}.");
            }
        }

        if (overlay == null)
        {
            return;
        }

        overlay.color = InvalidOverlayColor;
        overlay.raycastTarget = false;
        overlay.gameObject.SetActive(visible);
        if (visible)
        {
            overlay.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Same as SetInvalidOverlay but for the green friend overlay. UpdateSlot never asks for both
    /// at once, because the highlight is off while the row is invalid.
    /// </summary>
    private static void SetFriendOverlay(LobbyState state, bool visible)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        RectTransform root = GetLobbyRowRoot(state.Slot, container) as RectTransform;
        if (root == null)
        {
            return;
        }

        CacheAndCleanFriendOverlays(state);

        Image overlay = state.CachedFriendOverlay;
        if (overlay == null && visible)
        {
            GameObject overlayObject = new GameObject(FriendOverlayName);
            overlayObject.transform.SetParent(root, false);
            overlay = overlayObject.AddComponent<Image>();
            state.CachedFriendOverlay = overlay;

            RectTransform overlayRect = overlay.rectTransform;
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlay.raycastTarget = false;
        }

        if (overlay == null)
        {
            return;
        }

        overlay.color = FriendOverlayColor;
        overlay.raycastTarget = false;
        overlay.gameObject.SetActive(visible);
        if (visible)
        {
            overlay.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Shows "Host: &lt;name&gt;", with "Unavailable" for a blank name, while the ShowHostName
    /// setting is on, and hides the label otherwise. Text is written only when it changed, but
    /// colour and sibling order are reapplied on every call so the label stays above overlays
    /// created later.
    /// </summary>
    private static void UpdateHostNameDisplay(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        bool show = HostNameEnabled();
        if (state.CachedHostNameText == null && show)
        {
            CreateHostNameLabel(state);
        }

        TMP_Text label = state.CachedHostNameText;
        if (label == null)
        {
            return;
        }

        if (!show)
        {
            label.gameObject.SetActive(false);
            state.AppliedShowHostName = false;
            return;
        }

        string hostName = string.IsNullOrWhiteSpace(state.HostName) ? "Unavailable" : state.HostName;
        string value = "Host: " + hostName;

        if (!label.gameObject.activeSelf)
        {
            label.gameObject.SetActive(true);
        }

        if (!state.AppliedShowHostName || state.AppliedHostName != value)
        {
            label.text = value;
            state.AppliedHostName = value;
            state.AppliedShowHostName = true;
        }

        bool friendHighlight = FriendHighlightEnabled(state) && !state.Invalid && !BlockedHostVisualEnabled(state);
        label.color = friendHighlight ? FriendAccentColor : GetNormalLobbyAccentColor(state);
        label.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Creates the host label across 18% to 49% of the row's width along its bottom edge, 14 pixels
    /// high and right-aligned. The font size is half the lobby name's, clamped to 8 to 12; for
    /// example 20 gives 10 and 30 gives 12.
    /// </summary>
    private static void CreateHostNameLabel(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        RectTransform root = GetLobbyRowRoot(state.Slot, container) as RectTransform;
        if (root == null)
        {
            return;
        }

        CacheHostNameLabel(state);
        if (state.CachedHostNameText != null)
        {
            return;
        }

        GameObject hostObject = new GameObject(HostNameLabelName);
        hostObject.transform.SetParent(root, false);
        TextMeshProUGUI label = hostObject.AddComponent<TextMeshProUGUI>();
        RectTransform rect = label.rectTransform;
        rect.anchorMin = new Vector2(0.18f, 0f);
        rect.anchorMax = new Vector2(0.49f, 0f);
        rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = new Vector2(-1f, 1f);
        rect.sizeDelta = new Vector2(0f, 14f);
        label.alignment = TextAlignmentOptions.MidlineRight;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;

        if (state.Slot.LobbyName != null)
        {
            label.font = state.Slot.LobbyName.font;
            label.color = state.Slot.LobbyName.color;
            label.fontSize = Mathf.Clamp(state.Slot.LobbyName.fontSize * 0.5f, 8f, 12f);
        }
        else
        {
            label.fontSize = 10f;
            label.color = GetNormalLobbyAccentColor(state);
        }

        state.CachedHostNameText = label;

        bool friendHighlight = FriendHighlightEnabled(state) && !state.Invalid && !BlockedHostVisualEnabled(state);
        label.color = friendHighlight ? FriendAccentColor : GetNormalLobbyAccentColor(state);
    }
    /// <summary>
    /// Shows "Friends: &lt;names&gt;" only while the host-name setting is on and at least one
    /// confirmed friend is inside. Hiding it also clears the applied text, so the next display
    /// always rewrites it.
    /// </summary>
    private static void UpdateFriendsDisplay(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        bool show = HostNameEnabled() && state.FriendsInLobby.Count > 0;
        if (state.CachedFriendsText == null && show)
        {
            CreateFriendsLabel(state);
        }

        TMP_Text label = state.CachedFriendsText;
        if (label == null)
        {
            return;
        }

        if (!show)
        {
            label.gameObject.SetActive(false);
            state.AppliedShowFriends = false;
            state.AppliedFriendsText = null;
            return;
        }

        string names = GetFriendsDisplayValue(state);
        string value = "Friends: " + names;

        if (!label.gameObject.activeSelf)
        {
            label.gameObject.SetActive(true);
        }

        if (!state.AppliedShowFriends || state.AppliedFriendsText != value)
        {
            label.text = value;
            state.AppliedFriendsText = value;
            state.AppliedShowFriends = true;
        }

        bool friendHighlight = FriendHighlightEnabled(state) && !state.Invalid && !BlockedHostVisualEnabled(state);
        label.color = friendHighlight ? FriendAccentColor : GetNormalLobbyAccentColor(state);
        label.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Creates the friends label across 49.5% to 76% of the row's width along its bottom edge,
    /// left-aligned, sized like the host label.
    /// </summary>
    private static void CreateFriendsLabel(LobbyState state)
    {
        if (state == null || state.Slot == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        Transform container = manager == null ? null : manager.levelListContainer;
        RectTransform root = GetLobbyRowRoot(state.Slot, container) as RectTransform;
        if (root == null)
        {
            return;
        }

        CacheFriendsLabel(state);
        if (state.CachedFriendsText != null)
        {
            return;
        }

        // Mirror the Host label on the right side of the row, starting just right of
        // the player count and extending toward the Join button.
        GameObject friendsObject = new GameObject(FriendsLabelName);
        friendsObject.transform.SetParent(root, false);
        TextMeshProUGUI label = friendsObject.AddComponent<TextMeshProUGUI>();
        RectTransform rect = label.rectTransform;
        rect.anchorMin = new Vector2(0.495f, 0f);
        rect.anchorMax = new Vector2(0.76f, 0f);
        rect.pivot = new Vector2(0f, 0f);
        rect.anchoredPosition = new Vector2(1f, 1f);
        rect.sizeDelta = new Vector2(0f, 14f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;

        if (state.Slot.LobbyName != null)
        {
            label.font = state.Slot.LobbyName.font;
            label.color = state.Slot.LobbyName.color;
            label.fontSize = Mathf.Clamp(state.Slot.LobbyName.fontSize * 0.5f, 8f, 12f);
        }
        else
        {
            label.fontSize = 10f;
            label.color = GetNormalLobbyAccentColor(state);
        }

        state.CachedFriendsText = label;
        bool friendHighlight = FriendHighlightEnabled(state) && !state.Invalid && !BlockedHostVisualEnabled(state);
        label.color = friendHighlight ? FriendAccentColor : GetNormalLobbyAccentColor(state);
    }

    /// <summary>
    /// Prefers a direct child named "JoinButton", then any descendant with that name, then the
    /// first button in the row. Returns null when the row has no button.
    /// </summary>
    private static Button FindJoinButton(LobbySlot slot)
    {
        Transform direct = slot.transform.Find("JoinButton");
        if (direct != null)
        {
            Button button = direct.GetComponent<Button>();
            if (button != null)
            {
                return button;
            }
        }

        Button[] buttons = slot.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] != null && buttons[i].gameObject.name == "JoinButton")
            {
                return buttons[i];
            }
        }

        return buttons.Length > 0 ? buttons[0] : null;
    }

    /// <summary>
    /// Destroys every row, vanilla or appended, carrying this lobby id, and remembers the highest Y
    /// among them. It then releases the state's UI caches and packs the remaining rows upward from
    /// that spot.
    /// </summary>
    private static void RemoveLobbyRowAndReflow(LobbyState state, LobbySlot slot)
    {
        if (state == null)
        {
            return;
        }

        SteamLobbyManager manager = cachedManager;
        if (manager == null)
        {
            manager = UnityEngine.Object.FindObjectOfType<SteamLobbyManager>();
            cachedManager = manager;
        }

        if (manager == null || manager.levelListContainer == null)
        {
            return;
        }

        // Destroy every appended or vanilla wrapper for this exact lobby id so a
        // near-simultaneous probe and backup refresh cannot leave a duplicate row.
        float removedY = 0f;
        bool hasRemovedY = false;
        int removedRows = 0;
        HashSet<int> destroyedRoots = new HashSet<int>();
        LobbySlot[] slots = manager.levelListContainer.GetComponentsInChildren<LobbySlot>(true);
        for (int i = 0; i < slots.Length; i++)
        {
            LobbySlot candidate = slots[i];
            if (candidate == null || GetLobbyId(candidate) != state.LobbyId)
            {
                continue;
            }

            Transform rowRoot = GetLobbyRowRoot(candidate, manager.levelListContainer);
            if (rowRoot == null)
            {
                continue;
            }

            int rootId = rowRoot.GetInstanceID();
            if (!destroyedRoots.Add(rootId))
            {
                continue;
            }

            Button joinButton = FindJoinButton(candidate);
            if (joinButton != null)
            {
                // Join is disabled and hidden immediately, before the deferred Destroy takes
                // effect.
                joinButton.interactable = false;
                joinButton.gameObject.SetActive(false);
            }

            RectTransform rowRect = rowRoot as RectTransform;
            if (rowRect != null)
            {
                float y = rowRect.anchoredPosition.y;
                if (!hasRemovedY || y > removedY)
                {
                    removedY = y;
                    hasRemovedY = true;
                }
            }

            rowRoot.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(rowRoot.gameObject);
            removedRows++;
        }

        ReleaseUiCache(state);
        state.Slot = null;

        VanillaLobbyIds.Remove(state.LobbyId);
        cachedContainerChildCount = -1;
        uiScanRequested = true;
        ReflowLobbySlots(hasRemovedY, removedY);

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo(
                $"Removed {removedRows} complete lobby row(s) for {state.LobbyId}, " +
                "including any duplicates.");
        }
    }

    /// <summary>
    /// Packs all active, non-removed rows in their current top-down order at SlotSpacing intervals.
    /// Packing starts at the higher of the top row and the removed row's Y. For example, with rows
    /// at 0, -42 and -84, removing the row at 0 moves the others to 0 and -42.
    /// </summary>
    private static void ReflowLobbySlots(bool hasRemovedY, float removedY)
    {
        SteamLobbyManager manager = cachedManager;
        if (manager == null)
        {
            manager = UnityEngine.Object.FindObjectOfType<SteamLobbyManager>();
            cachedManager = manager;
        }

        if (manager == null || manager.levelListContainer == null)
        {
            return;
        }

        // Passing false returns only active slots, so rows hidden by filters or already
        // deactivated are not repositioned.
        LobbySlot[] childSlots = manager.levelListContainer.GetComponentsInChildren<LobbySlot>(false);
        var remaining = ReflowScratch;
        remaining.Clear();
        var roots = new HashSet<int>();

        for (int i = 0; i < childSlots.Length; i++)
        {
            LobbySlot candidate = childSlots[i];
            if (candidate == null)
            {
                continue;
            }

            Transform rowRoot = GetLobbyRowRoot(candidate, manager.levelListContainer);
            if (rowRoot == null || !rowRoot.gameObject.activeSelf)
            {
                continue;
            }

            int rootId = rowRoot.GetInstanceID();
            if (!roots.Add(rootId))
            {
                continue;
            }

            ulong lobbyId = GetLobbyId(candidate);
            if (lobbyId != 0 && States.TryGetValue(lobbyId, out LobbyState candidateState) && candidateState.Removed)
            {
                continue;
            }

            remaining.Add(candidate);
        }

        if (remaining.Count == 0)
        {
            return;
        }

        remaining.Sort((a, b) =>
        {
            RectTransform rowA = GetLobbyRowRect(a, manager.levelListContainer);
            RectTransform rowB = GetLobbyRowRect(b, manager.levelListContainer);
            float yA = rowA == null ? 0f : rowA.anchoredPosition.y;
            float yB = rowB == null ? 0f : rowB.anchoredPosition.y;
            return yB.CompareTo(yA);
        });

        RectTransform first = GetLobbyRowRect(remaining[0], manager.levelListContainer);
        float y = first == null ? 0f : first.anchoredPosition.y;
        if (hasRemovedY && removedY > y)
        {
            y = removedY;
        }

        for (int i = 0; i < remaining.Count; i++)
        {
            RectTransform rowRect = GetLobbyRowRect(remaining[i], manager.levelListContainer);
            if (rowRect == null)
            {
                continue;
            }

            Vector2 anchored = rowRect.anchoredPosition;
            anchored.y = y - SlotSpacing * i;
            rowRect.anchoredPosition = anchored;
        }

        if (Plugin.LoggingEnabled)
        {
            Plugin.LogInfo($"Repositioned {remaining.Count} complete lobby rows after removal.");
        }
    }

    internal static void NotifyVanillaUiChanged(SteamLobbyManager manager)
    {
        if (manager != null)
        {
            cachedManager = manager;
        }

        // The reliable handoff is vanilla's immediate update plus one quiet 0.5s gap.
        vanillaUiSettlingUntil = Mathf.Max(vanillaUiSettlingUntil, Time.unscaledTime + VanillaUiSettleDelay);
        // Requests a full row rescan and a filter pass on the next Tick.
        uiScanRequested = true;
        localSearchDirty = true;
    }

    // Called when a member joins the lobby this client hosts. Keeps the host's
    // Steam id roster current while skipping vanilla's quick-menu name-slot update.
    // Returns true to skip vanilla handling.
    internal static bool HandleHostLobbyMemberJoinedWithoutNameMutation(
        Lobby lobby,
        Friend friend,
        GameNetworkManager gameNetworkManager)
    {
        // Outside hosting it returns false, so vanilla handles the join as usual.
        if (gameNetworkManager == null || gameNetworkManager.isHostingGame == false)
        {
            return false;
        }

        try
        {
            // Preserve the host roster while skipping vanilla's quick-menu
            // name-slot mutation. This same path also receives the temporary probe.
            if (gameNetworkManager.currentLobby.HasValue)
            {
                // Every non-zero member of the hosted lobby missing from steamIdsInLobby is added,
                // whether or not they are a probe.
                Lobby gameLobby = gameNetworkManager.currentLobby.Value;
                foreach (Friend member in gameLobby.Members)
                {
                    if (member.Id.Value == 0)
                    {
                        continue;
                    }

                    if (gameNetworkManager.steamIdsInLobby.Contains(member.Id) == false)
                    {
                        gameNetworkManager.steamIdsInLobby.Add(member.Id);
                    }
                }
            }

            if (Plugin.LoggingEnabled)
            {
                const string reason = "Skipped early Quick Menu name-slot mutation";
                // The probe check here only feeds the log line.
                bool probe = IsFriendAdvertisingProbeForLobby(
                    friend,
                    lobby.Id.Value);
                Plugin.LogInfo(
                    $"Host sanitized Steam lobby-member join for " +
                    $"{friend.Id} ('{friend.Name}') in lobby {lobby.Id}; " +
                    $"probeMarkerVisible={probe}. {reason}.");
            }

            // Always skip vanilla handling while hosting.
            return true;
        }
        catch (Exception ex)
        {
            Plugin.LogWarning(
                $"Could not sanitize host lobby-member join for {friend.Id}: " +
                $"{ex.Message}. Falling back to vanilla handling.");
            return false;
        }
    }

    /// <summary>
    /// Resets everything for a fresh session: clears the probe presence, drops member lists and UI
    /// caches, empties all collections, restores any suppressed handlers, and destroys the
    /// textures, sprites and font assets created here. All throttles, flags and filter selections
    /// return to their initial values.
    /// </summary>
    internal static void Shutdown()
    {
        // Never leave Steam Rich Presence pointing at this machine after quit.
        ClearLocalProbePresence();

        foreach (KeyValuePair<ulong, LobbyState> pair in States)
        {
            LobbyState state = pair.Value;
            if (state != null)
            {
                state.MembersInLobby.Clear();
                state.MembersKnown = false;
            }

            ReleaseUiCache(state);
        }

        States.Clear();
        SeenScratch.Clear();
        VanillaLobbyIds.Clear();
        HostPersonaRequestsInFlight.Clear();
        HostPersonaRequestsCompleted.Clear();
        LobbyProbeQueue.Clear();
        LobbyProbeQueuedIds.Clear();
        ExistingSlotsScratch.Clear();
        ExistingSlotsListScratch.Clear();
        ReflowScratch.Clear();
        FilterSlotsScratch.Clear();
        FilterSeenRootsScratch.Clear();
        FilterVisibleRowsScratch.Clear();
        FriendDisplayNamesScratch.Clear();
        PreviousFriendDisplaysScratch.Clear();
        FriendPresenceCandidateLobby.Clear();
        FriendPresenceCandidateSince.Clear();
        FriendPresenceSeenScratch.Clear();
        FriendPresenceRemoveScratch.Clear();
        cachedManager = null;
        cachedLobbyScrollRect = null;
        cachedLobbyScrollLimiter = null;
        cachedLobbyScrollManagerInstanceId = -1;
        cachedContainerChildCount = -1;
        uiScanRequested = true;
        loggedMissingCurrentLobbyListField = false;
        vanillaUiSettlingUntil = -1f;
        nextCurrentLobbyOwnerScanTime = -1f;
        nextFriendPresenceScanTime = -1f;
        nextProbeQueueScanTime = -1f;
        // Handlers are restored before the probe flags are reset, so a probe interrupted by
        // shutdown doesn't leave the game's lobby-enter subscribers removed.
        RestoreBaseGameLobbyEnteredHandlers();
        lobbyProbeRunning = false;
        activeProbeLobbyId = 0;
        lobbyProbingDisabled = false;

        if (inspectCircleSprite != null)
        {
            UnityEngine.Object.Destroy(inspectCircleSprite);
        }
        if (inspectCircleTexture != null)
        {
            UnityEngine.Object.Destroy(inspectCircleTexture);
        }
        inspectCircleSprite = null;
        inspectCircleTexture = null;
        if (steamProfileSprite != null)
        {
            UnityEngine.Object.Destroy(steamProfileSprite);
        }
        if (steamProfileTexture != null)
        {
            UnityEngine.Object.Destroy(steamProfileTexture);
        }
        steamProfileSprite = null;
        steamProfileTexture = null;

        // Only the font asset this class created, recognized by its name, is destroyed; a loaded
        // font asset borrowed from the game is left alone.
        if (unicodeFallbackFont != null && unicodeFallbackFont.name == "LobbyReworkUnicodeFallback")
        {
            UnityEngine.Object.Destroy(unicodeFallbackFont);
        }
        if (unicodeFallbackSourceFont != null)
        {
            UnityEngine.Object.Destroy(unicodeFallbackSourceFont);
        }
        unicodeFallbackFont = null;
        unicodeFallbackSourceFont = null;
        unicodeFallbackFailureCount = 0;
        unicodeFallbackDisabled = false;

        queryRunning = false;
        loggedBrowserDetected = false;
        lastAppliedNameSearch = null;
        lastAppliedSearchChildCount = -1;
        lastAppliedShowFilterMask = -1;
        lastAppliedHideSearchTags = false;
        localSearchDirty = true;
        localFilterWasActive = false;
        emptyFilterCandidateSince = -1f;
        showDropdown = null;
        patchedShowDropdownList = null;
        updatingShowDropdownItems = false;
        browserControlsManagerInstanceId = -1;
        browserControlsSetupComplete = false;
        selectedShowFilterMask = 0;
        hideSearchTags = false;
        cachedSearchTagsRaw = null;
        CachedSearchTags.Clear();
        compatibilityControlsRemoved = false;
        detectedModsUiRemoved = false;
        challengeMoonUiRemoved = false;
        nextCompatibilityUiSearchTime = -1f;
        lastSuccessfulBackgroundQueryTime = -1f;
    }
}
