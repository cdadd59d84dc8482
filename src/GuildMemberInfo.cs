/*
 * Detail panel for one guild member, with kick, promote and demote actions. Awake registers each
 * button with an ActivationController predicate. Every predicate needs edit rights on the member
 * and a target other than the local player, and promote and demote also need a fitting position.
 * Update re-evaluates the predicates each frame after the base refresh. Each action first checks a
 * GuildWarController flag, then asks GuildController for the change and updates local state in its
 * callback.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildMemberInfo : GuildMemberInfoBase
{
	public Button kickButton;
	public Button demoteButton;
	public Button PromoteButton;

	private ActivationController activation;

    void Awake()
    {
		activation = new ActivationController();
		activation.Add(kickButton.gameObject , () => infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Session.Instance.PlayerId, false);
		// Demote is offered to every position except Leader and Member. Promote is offered to
		// every position except Leader.
		activation.Add(demoteButton.gameObject, () => infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Session.Instance.PlayerId && GuildMember.position != EGuildPosition.Leader && GuildMember.position != EGuildPosition.Member, false);
		activation.Add(PromoteButton.gameObject, () => infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Session.Instance.PlayerId && GuildMember.position != EGuildPosition.Leader, false);
		activation.Update();
	}

	protected override void Update()
    {
		base.Update();
		activation.Update();
    }

	void LateUpdate()
    {

    }

	public void PromoteMember()
	{
		// While position changes are forbidden, the player only gets an OK message box and no
		// change is requested.
		if (SingletonConfig<GuildWarController>.Instance.ChangingMemberPositionForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_PROMOTE_DEMOTE"), false, new System.Collections.Generic.List<MessageBox.ButtonData>{new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))});
        }
		else
		{
			if(this.GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && GuildMember.position != EGuildPosition.Leader)
			{
				// Ranks climb from Elder to CoLeader and from CoLeader to Leader. Any other
				// non-Leader position, such as Member, becomes Elder through this default.
				EGuildPosition new_rank = EGuildPosition.Elder;
				if(GuildMember.position == EGuildPosition.Elder)
				{
					new_rank = EGuildPosition.CoLeader;
				}else if(GuildMember.position == EGuildPosition.CoLeader)
				{
					new_rank = EGuildPosition.Leader;					
				}
				// Handing over leadership needs confirmation. On success the target becomes
				// Leader, the local player is set to CoLeader in PlayerGuild, and editing closes.
				if(new_rank == EGuildPosition.Leader)
				{
					// show warning
					Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_REPLACE_LEADER_CONFIRM"), false, new System.Collections.Generic.List<MessageBox.ButtonData>{
							 new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), delegate(MessageBox.ButtonData o) {
									// yes, promote the target user
									SingletonConfig<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate{
												GuildMember.position = new_rank;
												if(SingletonConfig<GuildController>.Instance.PlayerGuild != null)
												{
													SingletonConfig<GuildController>.Instance.PlayerGuild.SetPosition(Session.Instance.PlayerId, EGuildPosition.CoLeader);
												}
												infoUI.FinishEditingMember();
												});
									}),new MessageBox.ButtonDataAction(StringExtension.Localise("FE_NO"), delegate(MessageBox.ButtonData o) {
											// do nothing
											}, MessageBox.ButtonData.ButtonType.Cancel)});
				}
				else
				{
					// Lower promotions only update the cached position. The base Update then
					// refreshes the stars and the rank title from that position.
					SingletonConfig<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate{
								GuildMember.position = new_rank;
								});
				}
			}
		}
	}

	public void DemoteMember()
	{
		if (SingletonConfig<GuildWarController>.Instance.ChangingMemberPositionForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_PROMOTE_DEMOTE"), false, new System.Collections.Generic.List<MessageBox.ButtonData>{new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))});
        }
		else
		{
			if(this.GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && GuildMember.position != EGuildPosition.Leader)
			{
				// A CoLeader drops to Elder. Any other non-Leader position, including Member, is
				// set to Member.
				EGuildPosition new_rank = EGuildPosition.Member;
				if(GuildMember.position == EGuildPosition.CoLeader)
				{
					new_rank = EGuildPosition.Elder;
				}

				SingletonConfig<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate{
							GuildMember.position = new_rank;
							});
			}
		}
	}
	public void KickMember()
	{
		// Kicking is blocked by the same flag that forbids leaving the guild.
		if(SingletonConfig<GuildWarController>.Instance.LeavingGuildForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_LEAVE"), false, new System.Collections.Generic.List<MessageBox.ButtonData>{new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))});
        }
		else
		{
			if(this.GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember))
			{
				// On success the member is removed from the local guild, editing closes, and the
				// list is rebuilt so the row disappears.
				SingletonConfig<GuildController>.Instance.KickMember(GuildMember.playerId, delegate{
							infoUI.Guild.RemoveMember(GuildMember);
							infoUI.FinishEditingMember();
							infoUI.RebuildMemberList();
							});
			}
		}
	}
}
