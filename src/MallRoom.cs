using Utility;
using Utility.Singleton;

/// <summary>
/// The two mall rooms (Store seat 41200, Gacha seat 41000, both entered with room|obs): keeps a
/// seat in each while the player is in the lobby ("resident", so the server keeps pushing
/// storeuser|information and gachapooluser|information), enters a tab with navigation when the
/// player opens it, leaves them for a match and takes them again after a reconnect.
/// A seat that is re-entered while still held is first released (quit) and then taken again, so
/// that a fresh information push arrives.
/// </summary>
public static class MallRoom
{
    enum Seat { Out, Entering, In, Leaving }

    class Room
    {
        public Seat Seat;
        /// <summary>Take the seat again once the quit is answered.</summary>
        public bool ReEnter;
        /// <summary>The entry was asked for by the player: navigate when the information arrives.</summary>
        public bool Navigate;
    }

    static readonly Room _store = new Room();
    static readonly Room _library = new Room();
    static MallTab? _currentTab;
    static bool _residentWanted;
    static bool _paused;

    #region Queries

    /// <summary>Lobby pages that belong to the mall (store, gacha and the ether workshop behind it).</summary>
    public static bool IsMallTarget(LobbyTarget target)
    {
        return target == LobbyTarget.Shop || target == LobbyTarget.Gacha || target == LobbyTarget.EtherWorkshop;
    }

    /// <summary>Whether the latest system|condition opens the tab (Store / GachaPool).</summary>
    public static bool IsUnlocked(MallTab tab)
    {
        var cache = Singleton<CacheData>.Inst;
        var condition = cache.SystemConditionInfo_After ?? cache.SystemConditionInfo_Before;
        if (condition == null) return false;
        return tab == MallTab.Store ? condition.Store : condition.GachaPool;
    }

    #endregion

    #region Player entry

    /// <summary>Opens a tab: takes its seat with navigation; the information push shows the page.</summary>
    public static void Enter(MallTab tab)
    {
        _currentTab = tab;
        RequestSeat(tab, true);
    }

    /// <summary>Tab bar: moves to the other tab of the mall.</summary>
    public static void SwitchTo(MallTab tab)
    {
        if (!IsUnlocked(tab)) return;
        WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
        Enter(tab);
    }

    /// <summary>The player left the mall pages: nothing waits for navigation any more; resident seats stay.</summary>
    public static void OnLeavePage()
    {
        _currentTab = null;
        _store.Navigate = false;
        _library.Navigate = false;
        Singleton<CacheData>.Inst.PendingStoreEnter = false;
        Singleton<CacheData>.Inst.PendingGachaEnter = false;
        if (!_residentWanted || _paused)
        {
            ReleaseSeat(MallTab.Store, false);
            ReleaseSeat(MallTab.Library, false);
        }
    }

    #endregion

    #region Resident seats

    /// <summary>Lobby entered: keep seats in the unlocked rooms from now on.</summary>
    public static void EnsureResident()
    {
        _residentWanted = true;
        _paused = false;
        TryStartResident(false);
    }

    /// <summary>
    /// Takes the seats of the unlocked rooms that are not held. With <paramref name="waitClubEnter"/>
    /// it waits while a club room entry is pending (both share the room|obs reply); the club ack
    /// calls again with false.
    /// </summary>
    public static void TryStartResident(bool waitClubEnter = true)
    {
        if (!_residentWanted || _paused) return;
        if (waitClubEnter && Singleton<CacheData>.Inst.PendingClubEnter) return;
        foreach (MallTab tab in new[] { MallTab.Store, MallTab.Library })
        {
            if (IsUnlocked(tab) && RoomOf(tab).Seat == Seat.Out)
                RequestSeat(tab, false);
        }
    }

    /// <summary>A match is being asked for: give both seats up until the lobby is entered again.</summary>
    public static void PauseForMatch()
    {
        _paused = true;
        ReleaseSeat(MallTab.Store, false);
        ReleaseSeat(MallTab.Library, false);
    }

    /// <summary>The store checkout could not be cancelled: release the store seat (and take it again while on the store).</summary>
    public static void RequestStoreSeatRelease()
    {
        ReleaseSeat(MallTab.Store, _currentTab == MallTab.Store || (_residentWanted && !_paused));
    }

    #endregion

    #region Reconnect / logout

    /// <summary>The socket is open again: the server holds no seat of the old connection.</summary>
    public static void OnReconnected()
    {
        ResetSeats();
        TryStartResident(false);
    }

    /// <summary>Back on a mall page after a room reconnect: enter its tab again with navigation.</summary>
    public static void ReEnterAfterReconnect()
    {
        var target = Singleton<CacheData>.Inst.NowLobbyTarget;
        MallTab tab = _currentTab ?? (target == LobbyTarget.Shop ? MallTab.Store : MallTab.Library);
        Enter(tab);
    }

    public static void ResetForLogout()
    {
        ResetSeats();
        _currentTab = null;
        _residentWanted = false;
        _paused = false;
    }

    #endregion

    #region Replies

    public static void OnObsSucceeded(MallTab tab)
    {
        RoomOf(tab).Seat = Seat.In;
    }

    /// <summary>
    /// room|obs of a mall tab failed. Returns whether the failure dialog is shown: only for an entry
    /// the player asked for. A duplicate entry means the seat is already held; if the player is
    /// waiting for the page, the seat is taken again so that the information is pushed.
    /// </summary>
    public static bool OnObsFailed(MallTab tab, bool isDuplicate)
    {
        var room = RoomOf(tab);
        if (isDuplicate)
        {
            room.Seat = Seat.In;
            if (room.Navigate) ReleaseSeat(tab, true);
            return false;
        }
        bool playerAsked = room.Navigate;
        ClearRoom(tab);
        return playerAsked;
    }

    public static void OnStoreInformation()
    {
        // The list of a seat being left is stale: the player's tap re-enters once the quit is answered.
        if (_store.Seat == Seat.Leaving) return;
        _store.Seat = Seat.In;
        _store.Navigate = false;
    }

    /// <summary>
    /// The information of a tab came back with an error: the seat is given up. Returns whether the
    /// player was waiting for it (the caller then shows the failure dialog).
    /// </summary>
    public static bool OnInformationFailed(MallTab tab)
    {
        var room = RoomOf(tab);
        bool playerAsked = room.Navigate;
        if (room.Seat == Seat.In) SendQuit(tab);
        ClearRoom(tab);
        return playerAsked;
    }

    /// <summary>The quit of a tab was answered: the seat is free; take it again when asked to.</summary>
    public static void OnQuitReceived(MallTab tab)
    {
        var room = RoomOf(tab);
        room.Seat = Seat.Out;
        if (!room.ReEnter) return;
        room.ReEnter = false;
        if (room.Navigate || (_residentWanted && !_paused && IsUnlocked(tab)))
            RequestSeat(tab, room.Navigate);
    }

    #endregion

    #region Private

    static Room RoomOf(MallTab tab) => tab == MallTab.Store ? _store : _library;

    static void RequestSeat(MallTab tab, bool navigate)
    {
        var room = RoomOf(tab);
        room.Navigate |= navigate;
        switch (room.Seat)
        {
            case Seat.Out:
                room.Seat = Seat.Entering;
                SendObs(tab, room.Navigate);
                break;
            case Seat.Entering:
                // The reply of the obs on its way does the navigation.
                SetPendingEnter(tab, room.Navigate);
                break;
            case Seat.In:
                if (room.Navigate) ReleaseSeat(tab, true);
                break;
            case Seat.Leaving:
                room.ReEnter = true;
                break;
        }
    }

    static void ReleaseSeat(MallTab tab, bool reEnter)
    {
        var room = RoomOf(tab);
        room.ReEnter = reEnter;
        if (room.Seat != Seat.In && room.Seat != Seat.Entering)
        {
            if (!reEnter) room.Navigate = false;
            return;
        }
        room.Seat = Seat.Leaving;
        if (!reEnter) room.Navigate = false;
        SendQuit(tab);
    }

    static void SendObs(MallTab tab, bool navigate)
    {
        if (tab == MallTab.Store)
            Singleton<ClientSend>.Inst.StoreRoomObs(navigate);
        else
            Singleton<ClientSend>.Inst.GachaRoomObs(navigate);
    }

    static void SendQuit(MallTab tab)
    {
        if (tab == MallTab.Store)
            Singleton<ClientSend>.Inst.StoreUserQuit();
        else
            Singleton<ClientSend>.Inst.GachaUserQuit();
    }

    static void SetPendingEnter(MallTab tab, bool navigate)
    {
        if (tab == MallTab.Store)
            Singleton<CacheData>.Inst.PendingStoreEnter = navigate;
        else
            Singleton<CacheData>.Inst.PendingGachaEnter = navigate;
    }

    static void ClearRoom(MallTab tab)
    {
        var room = RoomOf(tab);
        room.Seat = Seat.Out;
        room.Navigate = false;
        room.ReEnter = false;
        var cache = Singleton<CacheData>.Inst;
        if (tab == MallTab.Store)
        {
            cache.InStoreRoom = false;
            cache.PendingStoreEnter = false;
        }
        else
        {
            cache.InGachaRoom = false;
            cache.PendingGachaEnter = false;
        }
    }

    static void ResetSeats()
    {
        ClearRoom(MallTab.Store);
        ClearRoom(MallTab.Library);
    }

    #endregion
}
