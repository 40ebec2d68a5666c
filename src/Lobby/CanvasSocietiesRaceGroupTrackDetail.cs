/*
 * Shows a race group detail popup in one of two modes: the group's member roster or its milestone
 * track. OpenMembers and OpenMilestone clone the canvas, then fire a season event; OnSeasonEvent
 * sets the mode, resets cached state, renders, shows the canvas and, for members, asks the server
 * for the roster and refreshes the club member list. Roster results, failures, group info and club
 * member updates arrive as events, are cached in fields, and trigger a re-render only while the
 * popup is open and in the matching mode. Render picks the title and builder. BuildMembers
 * resolves, counts, sorts and spawns member rows; BuildMilestone draws a progress bar, a
 * qualification note and one reward row per threshold.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Utility;
using Utility.Event;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;



  


namespace Lobby
{

public class CanvasSocietiesRaceGroupTrackDetail
	: SocietiesRaceGroupPopupBase
	, IEventListener<SocietiesRaceGroupEvent>
{
	/// <summary>
	/// Template names passed to Kit.Spawn for each kind of row or cell.
	/// </summary>
	const string TplMemberRow    = "tpl_MemberRow";
	const string TplMilestoneRow = "tpl_MilestoneRow";
	const string TplItemCell     = "tpl_ItemCell";
	const string TplMsTotal      = "tpl_MsTotal";


	/// <summary>
	/// Chooses which builder Render uses and which incoming events cause a re-render.
	/// </summary>
	enum Mode
	{
		Members,
		Milestone,
	}

	
	/// <summary>
	/// Static, so event handlers can check whether any instance is showing; set by ShowCanvas and
	/// cleared by HideCanvas, and every event handler returns early while it is false.
	/// </summary>
	public static bool IsOpened { get; private set; }
	protected override bool FitPanelToContent { get { return true; } }



	/// <summary>
	/// SubSeparator joins the role and the state in a member's sub line; TierSeparator joins the
	/// tier label and its distance in a milestone title.
	/// </summary>
	const string SubSeparator  = "・";
	const string TierSeparator = "／";

	/// <summary>
	/// Tag background and text colours used by ApplyTag; StateGapText colours the
	/// remaining-distance text, and TintNotQualified tints the milestone qualification block when
	/// runs fall short.
	/// </summary>
	static readonly Color TagQualifiedBg = new Color32( 213, 240, 222, 255 );
	static readonly Color TagCanJoinBg	 = new Color32( 220, 235, 247, 255 );
	static readonly Color TagCanJoinText = new Color32( 47, 98, 162, 255 );
	static readonly Color TagBlockedBg	 = new Color32( 246, 224, 220, 255 );
	static readonly Color TagLeftBg		 = new Color32( 235, 235, 235, 255 );
	static readonly Color TagLeftText	 = new Color32( 154, 154, 154, 255 );
	static readonly Color StateGapText   = new Color32( 119, 119, 119, 255 );
	static readonly Color TintNotQualified = new Color32( 248, 227, 223, 255 );

	// 이탈 행 투명도.
	const float LeftRowAlpha = 0.55f;

	// 멤버 이름은 한 줄로 고정하고 태그 유무에 따라 글자 크기만 조정한다.
	const int MemberNameFontSize = 30;
	const int MemberNameMinFontSize = 22;
	/// <summary>
	/// Fallback width used when the name line rect has no measured width yet, such as before
	/// layout.
	/// </summary>
	const float MemberNameLineWidth = 520f;
	const float MemberNameLineSpacing = 10f;
	/// <summary>
	/// Added to the tag text's preferred width to cover the tag's inner padding when reserving room
	/// beside the name.
	/// </summary>
	const float MemberTagPaddingX = 28f;


	/// <summary>
	/// Frames handed to SocietiesAwardCellView.Fill for each reward cell.
	/// </summary>
	[SerializeField] Sprite[] _rarityFrames;


	/// <summary>
	/// _memberList stays null until the server answers; _memberListFailed is only set while no list
	/// is held; _clubMembersReady becomes true once the club member list arrives after opening.
	/// </summary>
	Mode _mode;
	SocietiesRaceGroupMemberListInfo _memberList;
	bool _memberListFailed;
	bool _clubMembersReady;


	// ===== Public API =====

	public static void OpenMembers()
	{
		// The canvas is cloned first and the event fires in the callback, so OnSeasonEvent runs on
		// the created instance.
		LobbyCreate.Inst.CloneSocietiesRaceGroupTrackDetail(() =>
		{
			SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.OpenTrackMembers);
		});
	}

	public static void OpenMilestone()
	{
		LobbyCreate.Inst.CloneSocietiesRaceGroupTrackDetail(() =>
		{
			SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.OpenTrackMilestone);
		});
	}


	// ===== IEventListener<SocietiesRaceGroupEvent> =====

	public void OnEventTrigger( SocietiesRaceGroupEvent events )
	{
		if ( !IsOpened ) return;

		switch ( events.Type )
		{
			case SocietiesRaceGroupEventType.SetMemberList:
				_memberList = events.MemberList;
				_memberListFailed = false;
				if ( _mode == Mode.Members ) Render();
				break;

			// A failure that arrives after a list was already received is ignored, so the existing
			// rows stay on screen.
			case SocietiesRaceGroupEventType.MemberListFailed:
				if ( _memberList == null )
				{
					_memberListFailed = true;
					if ( _mode == Mode.Members ) Render();
				}
				break;

			case SocietiesRaceGroupEventType.SetGroupInfo:
				// 그룹 정보가 갱신되면 마일스톤을 다시 그린다.
				if ( _mode == Mode.Milestone ) Render();
				break;
		}
	}


	// ===== CanvasChild Overrides =====

	public override void ShowCanvas()
	{
		base.ShowCanvas();
		IsOpened = true;
	}

	public override void HideCanvas()
	{
		base.HideCanvas();
		IsOpened = false;
	}

	protected override void InitializeUI()
	{
		base.InitializeUI();

		GameObject subTitle = Select( "txt_SubTitle" );
		if ( subTitle != null ) subTitle.SetActive( false );
	}


	// ===== RegisterEvent =====

	protected override void RegisterEvent()
	{
		base.RegisterEvent();
		EventMGR.Subscribe<SocietiesRaceGroupEvent>( this );
	}

	protected override void UnregisterEvent()
	{
		base.UnregisterEvent();
		EventMGR.UnSubscribe<SocietiesRaceGroupEvent>( this );
	}


	// ===== Season Event =====

	protected override void OnSeasonEvent( SocietiesRaceGroupSeasonEvent events )
	{
		switch ( events.Type )
		{
			case SocietiesRaceGroupSeasonEventType.OpenTrackMembers:
				// Clearing all cached state makes a reopened popup start from the loading note
				// instead of showing the previous roster.
				_mode = Mode.Members;
				_memberList = null;
				_memberListFailed = false;
				_clubMembersReady = false;
				// Render runs before ShowCanvas and before the request, so the first visible frame
				// already shows the loading note.
				Render();
				ShowCanvas();
				ClientSend.Inst.ClubRaceGroupMemberList( string.Empty );
				SocietiesRefresh.MemberList();	// 직책 판단용 길드 멤버 목록. 갱신 시 재렌더.
				break;

			case SocietiesRaceGroupSeasonEventType.OpenTrackMilestone:
				// The milestone view sends no request; it reads cached group info and redraws when
				// a SetGroupInfo event arrives.
				_mode = Mode.Milestone;
				Render();
				ShowCanvas();
				break;

			case SocietiesRaceGroupSeasonEventType.CloseTrackDetail:
				HideCanvas();
				break;
		}
	}


	// ===== Societies Event =====

	protected override void OnSocietiesEvent( SocietiesEvent events )
	{
		if ( !IsOpened )                               return;
		if ( events.Type != SocietiesEventType.SetMemberList ) return;

		// From now on BuildMembers builds the club lookup, enabling the Left detection and role
		// labels.
		_clubMembersReady = true;
		if ( _mode == Mode.Members )
			Render();
	}


	// ===== Build =====

	void Render()
	{
		if ( _mode == Mode.Members )
		{
			SetTitle( SocietiesRaceGroupDefine.MemberHead.Get() );
			Redraw( BuildMembers, true );
		}
		else
		{
			SetTitle( SocietiesRaceGroupDefine.MilestoneTitle.Get() );
			Redraw( BuildMilestone, true );
		}
	}


	void BuildMembers()
	{
		// With no list yet, a loading note is shown; after a failure, a warning note that retries
		// when clicked.
		if ( _memberList == null )
		{
			// 조회 실패 시 실패 문구 + 수동 재시도 버튼.
			if (_memberListFailed)
			{
				Text failNote = Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoadFailed.Get(), SocietiesRaceGroupUiKit.ColorWarn);
				SocietiesRaceGroupUiKit.SetClick(failNote != null ? failNote.gameObject : null, null, OnClickRetryMemberList);
			}
			else
				Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoading.Get());
			return;
		}

		// 가입 여부와 직책 판단용 길드 멤버 목록.
		Dictionary<string, SocietiesMemberInfo> club = _clubMembersReady ? CurrentClubMembers() : null;

		// club stays null until the club list is ready or when it is empty, so ResolveState and
		// RoleOf fall back to roster data alone.
		List<SocietiesRaceGroupMember> members = _memberList?.List;
		int threshold = SocietiesRaceGroupDefine.QualRunRound;
		List<MemberEntry> entries = new List<MemberEntry>();
		int qualified = 0;
		if ( members != null )
		{
			for ( int i = 0 ; i < members.Count ; i++ )
			{
				SocietiesRaceGroupMember member = members[ i ];
				if ( member == null ) continue;

				int state = ResolveState( member, club );
				// A negative ValidRuns falls back to RoundRuns; e.g. ValidRuns -1 and RoundRuns 4
				// give runs 4.
				int runs = member.ValidRuns >= 0 ? member.ValidRuns : member.RoundRuns;
				// Only InRoster or Left members can qualify; with threshold 3, runs 3 qualifies
				// and runs 2 does not, and a threshold of 0 or less qualifies nobody.
				bool ok = ( state == SocietiesRaceGroupRosterState.InRoster || state == SocietiesRaceGroupRosterState.Left ) && threshold > 0 && runs >= threshold;
				if ( ok ) qualified++;

				// Order keeps the server index so ties can be broken by original position, since
				// List.Sort is not stable.
				entries.Add( new MemberEntry { Member = member, State = state, Qualified = ok, Order = i } );
			}
		}

		// Sorts by group (roster, others, left), then by contribution descending, then by server
		// order; e.g. two roster members with 800 and 500 list 800 first.
		entries.Sort( ( a , b ) =>
		{
			int gap = SortGroup( a.State ).CompareTo( SortGroup( b.State ) );
			if ( gap != 0 ) return gap;
			int byContrib = b.Member.RoundContribM.CompareTo( a.Member.RoundContribM );
			return byContrib != 0 ? byContrib : a.Order.CompareTo( b.Order );
		} );

		string qualText = SocietiesRaceGroupDefine.MemberQualSummary.Format( qualified, threshold );
		// The block is created with an empty title, and its body text is set again to apply the
		// dark colour.
		GameObject note = Kit.AddBlock( string.Empty, qualText, SocietiesRaceGroupUiKit.TintMine );
		SocietiesRaceGroupUiKit.SetText( note, "t_BlockBody", qualText, SocietiesRaceGroupUiKit.ColorDark );

		string selfAccount = Singleton<CacheData>.Inst?.SelfInfo?.Account;
		for ( int i = 0 ; i < entries.Count ; i++ )
			AddMemberRow( entries[ i ], club, selfAccount );
	}


	/// <summary>
	/// Puts the view back into its loading state and re-requests; the answer arrives again as
	/// SetMemberList or MemberListFailed.
	/// </summary>
	void OnClickRetryMemberList()
	{
		_memberListFailed = false;
		Render();
		ClientSend.Inst.ClubRaceGroupMemberList( string.Empty );
	}


	void AddMemberRow( MemberEntry entry, Dictionary<string, SocietiesMemberInfo> club, string selfAccount )
	{
		GameObject row = Kit.Spawn( TplMemberRow );
		if ( row == null ) return;

		SocietiesRaceGroupMember member = entry.Member;
		// 이탈 멤버만 흐린다.
		bool left = entry.State == SocietiesRaceGroupRosterState.Left;
		// Here qualified decides whether contribution is shown: true for any InRoster or Left
		// member whatever their run count, while other states show MyRankNone.
		bool qualified = entry.State == SocietiesRaceGroupRosterState.InRoster || left;
		// An empty self account never matches, so no row is highlighted then.
		bool isSelf = !string.IsNullOrEmpty( selfAccount ) && member.Account == selfAccount;
		SocietiesRaceGroupUiKit.SetTint( row, isSelf ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal );

		CanvasGroup leftGroup = row.GetComponent<CanvasGroup>();
		// Left rows are faded to 0.55 alpha; every other row is reset to fully opaque.
		if ( leftGroup != null ) leftGroup.alpha = left ? LeftRowAlpha : 1f;

		Image icon = SocietiesRaceGroupUiKit.Find( row, "t_MemberIcon" )?.GetComponent<Image>();
		SocietiesRankAvatar.Apply( null, icon, member.Icon );

		// ApplyTag must run before sizing the name, because MemberNameAvailableWidth reads the
		// tag's active state and text width.
		ApplyTag( row, entry );

		Text name = SocietiesRaceGroupUiKit.Find( row, "t_MemberName" )?.GetComponent<Text>();
		LegacyTextSingleLine.Set( name, member.NickName, MemberNameFontSize, MemberNameMinFontSize, MemberNameAvailableWidth( row ) );

		string role = RoleOf( member, club );
		// Blocked members show the blocked text; all others show RoundRuns, not the ValidRuns used
		// for qualification.
		string state = entry.State == SocietiesRaceGroupRosterState.Blocked ? SocietiesRaceGroupDefine.MemberBlockedSub.Get()
										: SocietiesRaceGroupDefine.MemberRuns.Format( member.RoundRuns );
		string sub = string.IsNullOrEmpty( role ) ? state : role + SubSeparator + state;
		SocietiesRaceGroupUiKit.SetText( row, "t_MemberSub", sub );
		SocietiesRaceGroupUiKit.SetText( row, "t_MemberContrib",
			qualified ? SocietiesRaceGroupDefine.MemberContrib.Format( SocietiesRaceGroupDefine.Number( member.RoundContribM ) )
					  : SocietiesRaceGroupDefine.MyRankNone.Get() );
	}

	/// <summary>
	/// Width left for the name beside the tag; e.g. a 520 line with a 60-wide tag text gives 520 -
	/// 60 - 28 - 10 = 422, never below 1.
	/// </summary>
	static float MemberNameAvailableWidth( GameObject row )
	{
		RectTransform nameLine = SocietiesRaceGroupUiKit.Find( row, "t_MemberNameLine" ) as RectTransform;
		float available = nameLine != null && nameLine.rect.width > 0f ? nameLine.rect.width : MemberNameLineWidth;
		Transform tag = SocietiesRaceGroupUiKit.Find( row, "t_MemberTag" );
		Text tagText = SocietiesRaceGroupUiKit.Find( row, "t_MemberTagText" )?.GetComponent<Text>();
		if ( tag != null && tag.gameObject.activeSelf && tagText != null )
			available -= tagText.preferredWidth + MemberTagPaddingX + MemberNameLineSpacing;

		return Mathf.Max( available, 1f );
	}


	/// <summary>
	/// InRoster members without qualification get no tag; CanJoin and Left get their own colours;
	/// Blocked and any other state get the not-in-roster warning tag.
	/// </summary>
	static void ApplyTag( GameObject row, MemberEntry entry )
	{
		string text = null;
		Color bg = TagQualifiedBg;
		Color fg = SocietiesRaceGroupUiKit.ColorGood;
		switch ( entry.State )
		{
			case SocietiesRaceGroupRosterState.InRoster:	// 로스터 멤버.
				if ( entry.Qualified ) text = SocietiesRaceGroupDefine.MemberTagQualified.Get();
				break;

			case SocietiesRaceGroupRosterState.CanJoin:	// 참여 가능.
				text = SocietiesRaceGroupDefine.MemberTagCanJoin.Get();
				bg = TagCanJoinBg;
				fg = TagCanJoinText;
				break;

			case SocietiesRaceGroupRosterState.Left:	// 이탈.
				text = SocietiesRaceGroupDefine.MemberTagLeft.Get();
				bg = TagLeftBg;
				fg = TagLeftText;
				break;

			default:
				text = SocietiesRaceGroupDefine.CtaNotInRoster.Get();
				bg = TagBlockedBg;
				fg = SocietiesRaceGroupUiKit.ColorWarn;
				break;
		}

		// The tag object is hidden when there is no text, which also removes its width from the
		// name calculation.
		SocietiesRaceGroupUiKit.SetActive( row, "t_MemberTag", !string.IsNullOrEmpty( text ) );
		if ( string.IsNullOrEmpty( text ) ) return;

		Image tag = SocietiesRaceGroupUiKit.Find( row, "t_MemberTag" )?.GetComponent<Image>();
		if ( tag != null ) tag.color = bg;
		SocietiesRaceGroupUiKit.SetText( row, "t_MemberTagText", text, fg );
	}


	// 서버가 준 상태가 있으면 그대로 쓰고, 없으면 길드 가입 여부와 로스터 포함 여부로 정한다.
	static int ResolveState( SocietiesRaceGroupMember m, Dictionary<string, SocietiesMemberInfo> club )
	{
		if (m.RosterState > 0) return m.RosterState;

		// 길드 멤버 목록에 없는 계정은 이탈로 본다.
		if (club != null && !string.IsNullOrEmpty(m.Account) && !club.ContainsKey(m.Account))
			return SocietiesRaceGroupRosterState.Left;

		// Before the club list is ready, accounts missing from the club are judged only by the
		// InRoster flag.
		return m.InRoster ? SocietiesRaceGroupRosterState.InRoster : SocietiesRaceGroupRosterState.Blocked;
	}


	// 정렬 그룹: 로스터 멤버=0 > 그 외=1 > 이탈=2.
	static int SortGroup( int state )
	{
		// CanJoin and Blocked both fall into group 1, so within it they are ordered by
		// contribution only.
		switch ( state )
		{
			case SocietiesRaceGroupRosterState.InRoster: return 0;	// 로스터 멤버.
			case SocietiesRaceGroupRosterState.Left:	return 2;	// 이탈 멤버.
		}
		return 1;
	}


	// 일반 멤버가 아니면 직책 문자열을 붙인다.
	static string RoleOf( SocietiesRaceGroupMember m, Dictionary<string, SocietiesMemberInfo> club )
	{
		// Returns no role until the club list is ready; the SocietiesEvent re-render then adds it.
		if ( club == null || string.IsNullOrEmpty( m.Account ) ) return string.Empty;
		if ( !club.TryGetValue( m.Account, out SocietiesMemberInfo info ) ) return string.Empty;

		if ( info.RoleValue != SocietiesRole.Member )
			return info.RoleText;
		return string.Empty;
	}


	// 현재 길드 멤버 목록을 계정으로 색인한다.
	static Dictionary<string, SocietiesMemberInfo> CurrentClubMembers()
	{
		// An empty cache, or one with no usable accounts, yields null, which callers treat the
		// same as not ready; a repeated account keeps its last entry.
		List<SocietiesMemberInfo> all = SocietiesMemberCache.GetAll();
		if ( all.Count == 0 ) return null;

		Dictionary<string, SocietiesMemberInfo> map = new Dictionary<string, SocietiesMemberInfo>();
		for ( int i = 0 ; i < all.Count ; i++ )
		{
			SocietiesMemberInfo m = all[ i ];
			if ( string.IsNullOrEmpty( m?.Account ) ) continue;
			map[ m.Account ] = m;
		}
		return map.Count > 0 ? map : null;
	}


	void BuildMilestone()
	{
		// With no cached info the distance is 0, so every positive threshold shows as unreached.
		SocietiesRaceGroupInfo info = SocietiesRaceGroupDefine.LastInfo;
		long round = info?.MyRoundM ?? 0;
		int[] thresholds = SocietiesRaceGroupDefine.MilestoneThresholds;

		// The last threshold is the bar's maximum; an empty threshold array passes 0, which leaves
		// the bar empty.
		AddMilestoneTotal( round, thresholds.Length > 0 ? thresholds[ thresholds.Length - 1 ] : 0 );

		int validRuns = SocietiesRaceGroupDefine.MyValidRuns( info );
		int threshold = SocietiesRaceGroupDefine.QualRunRound;
		// Unlike the member view, a threshold of 0 or less counts as met here.
		bool ok = validRuns >= threshold;
		string note = ok ? SocietiesRaceGroupSeasonDefine.RoundQualified.Format( validRuns )
						 : SocietiesRaceGroupSeasonDefine.RoundNotQualified.Format( validRuns, threshold );
		GameObject qualNote = Kit.AddBlock( string.Empty, note, ok ? SocietiesRaceGroupUiKit.TintMine : TintNotQualified );
		SocietiesRaceGroupUiKit.SetText( qualNote, "t_BlockBody", note, ok ? SocietiesRaceGroupUiKit.ColorGood : SocietiesRaceGroupUiKit.ColorWarn );

		// Tiers are numbered from 1, matching the tier key used for the prize lookup.
		for ( int i = 0 ; i < thresholds.Length ; i++ )
			AddMilestoneRow( i + 1, thresholds[ i ], round );

		Kit.AddFooter( SocietiesRaceGroupSeasonDefine.RoundRewardHint.Get() );
	}


	void AddMilestoneTotal( long clubM, long maxThreshold )
	{
		GameObject row = Kit.Spawn( TplMsTotal );
		if ( row == null ) return;

		SocietiesRaceGroupUiKit.SetText( row, "t_MsTotalHead", SocietiesRaceGroupDefine.MyRoundMHead.Get() );
		SocietiesRaceGroupUiKit.SetText( row, "t_MsTotalValue", SocietiesRaceGroupDefine.Meters( clubM ), SocietiesRaceGroupUiKit.ColorDark );

		RectTransform fill = SocietiesRaceGroupUiKit.Find( row, "t_MsBarFill") as RectTransform;
		if ( fill != null )
		{
			// anchorMax.x sets the fill width; e.g. 1500 of 3000 gives 0.5, and distances past the
			// maximum clamp to 1.
			float ratio = maxThreshold > 0 ? Mathf.Clamp01( (float)clubM / maxThreshold ) : 0f;
			fill.anchorMax = new Vector2( ratio, 1f );
		}

		// 채움 막대의 스트라이프 애니메이션.
		RegisterManagedTween( SocietiesRaceGroupUiKit.FlowStripe( SocietiesRaceGroupUiKit.Find( row, "t_MsBarStripe" )?.GetComponent<Image>() ) );
	}


	void AddMilestoneRow( int tier, long threshold, long clubM )
	{
		GameObject row = Kit.Spawn( TplMilestoneRow );
		if ( row == null ) return;

		// e.g. threshold 1000 with 750 done shows a gap of 250 in grey; 1000 or more shows reached
		// in the good colour.
		bool reached = clubM >= threshold;
		SocietiesRaceGroupUiKit.SetTint( row, reached ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal );

		SocietiesRaceGroupUiKit.SetText( row, "t_MsTitle",
			SocietiesRaceGroupDefine.MilestoneTier.Format( tier ) + TierSeparator + SocietiesRaceGroupDefine.Meters( threshold ) );
		SocietiesRaceGroupUiKit.SetActive( row, "t_MsSub", false );
		SocietiesRaceGroupUiKit.SetText( row, "t_MsStateText",
			reached ? SocietiesRaceGroupDefine.MilestoneReached.Get()
					: SocietiesRaceGroupDefine.MilestoneGap.Format( SocietiesRaceGroupDefine.Meters( threshold - clubM ) ),
			reached ? SocietiesRaceGroupUiKit.ColorGood : StateGapText );

		// 보상 칸: 이 티어의 마일스톤 보상을 펼친다.
		List<SocietiesAwardInfo> awards = new List<SocietiesAwardInfo>();

		// A missing table or no prize for this tier leaves awards empty, which hides the item
		// strip.
		ClubPrizeClass tierPrize = Singleton<ClubPrizeTable>.Inst?.FindByTier( "RACE_MILESTONE", tier );
		if ( tierPrize != null ) SocietiesWeekPrizeDefine.AppendPrize( awards, tierPrize.CLUB_PRIZE_ID );

		Transform items = SocietiesRaceGroupUiKit.Find( row, "t_MsItems" );
		SocietiesRaceGroupUiKit.SetActive( row, "t_MsItems", awards.Count > 0 );
		if ( items == null || awards.Count == 0 ) return;

		// Cells spawned between PushParent and PopParent are placed under the item strip instead
		// of the main list.
		Kit.PushParent( items );
		for ( int i = 0 ; i < awards.Count ; i++ )
			AddItemCell( awards[ i ] );
		Kit.PopParent();
	}

	void AddItemCell( SocietiesAwardInfo award )
	{
		GameObject cell = Kit.Spawn( TplItemCell );
		if ( cell == null ) return;
		SocietiesAwardCellView.Fill( cell, award , null, _rarityFrames);
	}


	/// <summary>
	/// Per-member data for one render: the resolved state, whether runs qualify, and the server
	/// index used as the final sort key.
	/// </summary>
	struct MemberEntry
	{
		public SocietiesRaceGroupMember Member;
		public int State;
		public bool Qualified;
		public int Order;
	}
}
}
