/*
 * Runs player-to-player gifting of items and gold as a host-mediated handshake with retries. A
 * sender picks items or sets up a gold draft, confirms, and re-sends GiftOffer every two seconds;
 * the host's ServerGift validates and records it as a GiftJob, and TickGifts on the host re-sends
 * the next step of each job until it is acknowledged. The steps run Take to the sender, Taken
 * back, Delivery to the recipient, Ack back, Done to the sender and Final back. Each ledger change
 * snapshots the ledger's Saved string first and reloads it if the step throws, so a failed save
 * leaves memory matching disk. The same tick also keeps social interaction targets attached to
 * nearby players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin;

public sealed partial class BedRuntime : MonoBehaviour
{
    void SocialTargets()
    {
        // Runs at most every 0.2 seconds of unscaled time.
        if(Time.unscaledTime<_nextSocial)return;
        _nextSocial=Time.unscaledTime+.2f;
        // Obtained by calling GetValue on SocialInteractions for the local player, and null when
        // SocialInteractions is null.
        PlayerInteractions interactions=SocialInteractions==null?null:SocialInteractions.GetValue(Player.Instance) as PlayerInteractions;
        // A new interactions object means the existing components are registered with the old one,
        // so they are destroyed and the map is rebuilt from scratch.
        if(_socialInteractions!=interactions)
        {
            foreach(PlayerSocialInteractable social in _socials.Values)if(social!=null)Destroy(social);
            _socials.Clear();_socialInteractions=interactions;
        }
        if(interactions==null)return;
        var present=new HashSet<uint>();
        // Attaches one PlayerSocialInteractable per nearby roster player, keyed by netId, and
        // reuses it on later passes unless it has been destroyed.
        foreach(LifePlayerRow row in _lifeRoster)if(SocialNearby(row.NetId))
        {
            present.Add(row.NetId);
            if(!_socials.TryGetValue(row.NetId,out PlayerSocialInteractable social)||social==null)
            {
                Player target=VisiblePreviewPlayer(row.NetId);
                social=target.gameObject.AddComponent<PlayerSocialInteractable>();
                social.Runtime=this;social.PlayerId=row.NetId;social.PlayerName=GiftNative.Clean(row.Name);
                _socials[row.NetId]=social;interactions.AddInteractable(social);
            }
        }
        // Iterates over a copy of the keys because entries are removed during the loop.
        foreach(uint id in new List<uint>(_socials.Keys))if(!present.Contains(id))
        {
            PlayerSocialInteractable social=_socials[id];
            if(social!=null){interactions.RemoveInteractable(social);Destroy(social);}
            _socials.Remove(id);
        }
    }
    internal bool CanGiftPlayer(uint id)=>_settings.PlayerGiftsEnabled&&SocialNearby(id);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the prompt only counts while it exists and is open.
    /// </summary>
    internal bool PlayerGiftUiOpen=>_goldOpen!=0||_goldPanel!=null||_giftPrompt!=null&&_giftPrompt.Open;
    /// <summary>
    /// Returns the nearest non-local roster player that CharacterOutline.Hit reports under the
    /// camera. It returns null whenever gift UI is open or scene interactions are suppressed.
    /// </summary>
    internal Player PlayerForOutline()
    {
        if(PlayerGiftUiOpen||SuppressSceneInteractions||Player.Instance==null||Player.Instance.Camera==null)return null;
        Player best=null;float bestDistance=float.MaxValue;
        foreach(LifePlayerRow row in _lifeRoster)
        {
            if(NetworkClient.localPlayer!=null&&row.NetId==NetworkClient.localPlayer.netId)continue;
            Player target=VisiblePreviewPlayer(row.NetId);
            if(target==null||!CharacterOutline.Hit(target,Player.Instance.Camera,out float distance)||distance>=bestDistance)continue;
            best=target;bestDistance=distance;
        }
        return best;
    }
    internal void InteractPlayer(uint id,int kind)
    {
        // Ignored while any gift UI, picker, draft or pending item gift exists, so only one gift
        // flow runs at a time.
        if(!SocialNearby(id)||!PreviewCanControl()||_giftPrompt!=null||_goldPanel!=null||_giftPicking||_giftDraft!=null||_gifts.Pending!=null)return;
        LifePlayerRow row=_lifeRoster.Find(p=>p.NetId==id);if(row==null)return;
        // Kind 1 skips the menu and only sets _giftOpen, which TickGifts acts on when it next
        // runs.
        if(kind==1){if(_settings.PlayerGiftsEnabled)_giftOpen=id;return;}
        var choices=new List<string>();
        if(_settings.PlayerGiftsEnabled)choices.Add("Give Gift");
        if(CanGiveGold(id))choices.Add("Give Gold");
        if(CanProposePlayer(id))choices.Add("Propose");
        choices.Add("Close");
        // The choice index is mapped back through the label text. The last argument,
        // choices.Count-1, points at "Close", which is always the final entry.
        _giftPrompt=new GoodnightPrompt(GiftNative.Clean(row.Name),choices.ToArray(),choice=>
        {
            _giftPrompt=null;
            if(choices[choice]=="Give Gift")_giftOpen=id;
            else if(choices[choice]=="Give Gold")_goldOpen=id;
            else if(choices[choice]=="Propose")ProposeToPlayer(id);
        },null,choices.Count-1);
    }
    /// <summary>
    /// int.MinValue is the "no actor" sentinel; it is returned when no actor with that owner
    /// currently has a player object.
    /// </summary>
    private int GiftActor(string owner)
    {
        foreach(int actor in _wire.Actors())if(_wire.PeerOwner(actor)==owner&&_wire.PlayerFor(actor)!=null)return actor;
        return int.MinValue;
    }
    private void GiftSend(int actor,byte kind,GiftParcel parcel,bool flag=false,string message=null)
    {
        if(actor==int.MinValue)return;
        // Gold parcels are dropped for actors that did not advertise GoldGiftCapability.
        if(parcel.IsGold&&!_wire.ActorFeatures(actor,GoldGiftCapability))return;
        _wire.Send(actor,new BedPacket{Kind=kind,World=_session,Id=parcel.Id,Data=parcel.Encode(),Flag=flag,Name=message});
    }
    private void GiftRequest(byte kind,GiftParcel parcel)=>_wire.Request(new BedPacket{Kind=kind,World=_session,Id=parcel.Id,Data=parcel.Encode()});
    /// <summary>
    /// Hands back items still held in the picker selection by mailing them to the local player as a
    /// parcel with random ids. It then clears the draft state and shows the message, extended when
    /// Deliver reports mailbox delivery.
    /// </summary>
    private void ReturnGiftSelection(string message)
    {
        byte[] owned=GiftNative.Selection(true);string saved=_gifts.Saved;
        try
        {
            _gifts.Picker=_gifts.PickerWorld=_gifts.PickerName="";
            if(owned!=null)
            {
                GiftParcel parcel=new GiftParcel
                {
                    Id=Guid.NewGuid().ToString("N"),World=_giftWorld??Guid.NewGuid().ToString("N"),
                    From=_wire.Owner,To=Guid.NewGuid().ToString("N"),FromName="Your returned gift",ToName="You",
                    Scene=ScenePortalManager.ActiveSceneIndex,Day=GameDay,Items=owned
                };
                if(GiftNative.Deliver(parcel,SaveGifts,true))message+=" Your items are in your mailbox.";
            }
            else SaveGifts();
            _giftDraft=null;_giftChoice=_giftWaiting=_giftRecover=false;
            if(!string.IsNullOrEmpty(message))GiftNative.Notice(message);
        }
        catch{_gifts=GiftLedger.Load(saved);throw;}
    }
    private void TickGiftsSafe()
    {
        // After a failure, ticking pauses for three seconds, as set in the catch below.
        if(_giftDisabled||Time.unscaledTime<_giftErrorUntil)return;
        try{TickGifts();}
        catch(Exception exception)
        {
            CloseGoldPanel();
            Debug.LogWarning("Player gifts: "+exception.Message);
            GiftNative.Notice("Gift pending safely: "+exception.Message);
            if(_giftPrompt!=null)_giftPrompt.Dispose();
            _giftPrompt=null;
            _giftErrorUntil=Time.unscaledTime+3;
        }
    }
    private void TickGifts()
    {
        // Host loop over a copy of the jobs, because expired jobs are removed while iterating.
        if(_wire.IsHost)foreach(GiftJob job in new List<GiftJob>(_giftJobs.Values))
        {
            // A job that has not been taken by its sender within 120 seconds of creation is
            // dropped.
            if(!job.Taken&&!job.Done&&Time.unscaledTime>job.Until)
            {
                _giftJobs.Remove(job.Parcel.Id);
                // Frees the sender's daily item slot, but only if the stored stamp still belongs
                // to this expired parcel.
                if(!job.Parcel.IsGold&&_giftBook.Sent.TryGetValue(job.Parcel.From+job.Parcel.To,out GiftStamp stamp)&&stamp.Id==job.Parcel.Id)
                {
                    _giftBook.Sent.Remove(job.Parcel.From+job.Parcel.To);
                    SaveGiftBook();
                }
                continue;
            }
            // Gold jobs stay parked, without expiring, while gold gifting is unsupported.
            if(job.Parcel.IsGold&&!GoldGiftSupported)continue;
            if(Time.unscaledTime<job.Next)continue;
            job.Next=Time.unscaledTime+2;
            // Picks the step from job state. Done sends GiftDone to the sender, with Flag true
            // unless the recipient rejected it. Taken sends GiftDelivery to the recipient.
            // Otherwise it sends GiftTake to the sender. The Name field carries the delivery
            // route.
            GiftSend(GiftActor(job.Done?job.Parcel.From:job.Taken?job.Parcel.To:job.Parcel.From),job.Done?GiftDone:job.Taken?GiftDelivery:GiftTake,job.Parcel,job.Done&&!job.Rejected,job.Mail?"mail":"inventory");
        }
        SocialTargets();
        TickGoldGiftPrompt();
        // Set when the picker failed to open; the selection is returned once the player has
        // control and no item gift is pending.
        if(_giftRecover&&PreviewCanControl()&&_gifts.Pending==null)ReturnGiftSelection("Unfinished gift returned.");
        // The prompt closed without its callback clearing it, so an unconfirmed draft is treated
        // as cancelled.
        if(_giftPrompt!=null&&!_giftPrompt.Open)
        {
            _giftPrompt.Dispose();_giftPrompt=null;
            if(_giftDraft!=null&&!_giftWaiting)ReturnGiftSelection("Gift cancelled.");
        }
        if(_giftOpen!=0&&PreviewCanControl())
        {
            // _giftOpen is consumed before the checks, so a failed check does not retry every
            // tick.
            uint id=_giftOpen;_giftOpen=0;
            if(!SocialNearby(id)||!_settings.PlayerGiftsEnabled)return;
            LifePlayerRow row=_lifeRoster.Find(p=>p.NetId==id);
            if(row==null)return;
            // The local daily check key is the gift world plus the recipient's owner.
            if(GiftLedger.Used(_gifts.Sent,_giftWorld+row.Owner,GameDay)){GiftNative.Notice("You have already given this player a gift today.");return;}
            if(!GiftNative.CanPick){GiftNative.Notice("Close the current inventory activity before choosing a gift.");return;}
            // The target is saved before the picker opens; ReturnGiftSelection later clears these
            // fields.
            _gifts.Picker=row.Owner;_gifts.PickerWorld=_giftWorld;_gifts.PickerName=GiftNative.Clean(row.Name);
            SaveGifts();_giftPicking=true;
            // The picker's completion callback only raises _giftChoice, which the block below
            // handles on a later tick.
            try{GiftNative.OpenPicker(()=>{_giftPicking=false;_giftChoice=true;});}
            catch{_giftPicking=false;_giftRecover=true;throw;}
        }
        // Waits for the prompt slot to be free before turning the selection into a draft.
        if(_giftChoice&&PreviewCanControl()&&_giftPrompt==null)
        {
            byte[] selected;
            try{selected=GiftNative.Selection(false);}
            catch(InvalidOperationException exception){ReturnGiftSelection(exception.Message);return;}
            if(selected==null){ReturnGiftSelection("Gift cancelled.");return;}
            _giftChoice=false;
            _giftDraft=new GiftParcel
            {
                Id=Guid.NewGuid().ToString("N"),World=_gifts.PickerWorld,From=_wire.Owner,
                To=_gifts.Picker,FromName=GiftNative.Clean(GameSave.CurrentCharacter.characterName),ToName=_gifts.PickerName,
                Scene=ScenePortalManager.ActiveSceneIndex,Day=GameDay,Items=selected
            };
            _giftPrompt=new GoodnightPrompt("Give "+GiftNative.Description(selected)+" to "+_giftDraft.ToName+"?\nOne gift per recipient per day.",
                new[]{"Give gift","Keep items"},choice=>
            {
                _giftPrompt=null;
                if(choice!=0){ReturnGiftSelection("Gift cancelled.");return;}
                // Setting _nextGift to 0 makes the offer go out on this same tick.
                _giftWaiting=true;_nextGift=0;
            },null,1);
        }
        // Retries run every two seconds in priority order. A pending item gift re-sends GiftTaken
        // first, then a pending gold gift, then the confirmed draft re-sends GiftOffer.
        if(Time.unscaledTime<_nextGift)return;
        _nextGift=Time.unscaledTime+2;
        if(_gifts.Pending!=null&&_gifts.Pending.World==_giftWorld)
            GiftRequest(GiftTaken,_gifts.Pending);
        else if(GoldGiftSupported&&_goldGifts.Pending!=null&&_goldGifts.Pending.World==_giftWorld)
            GiftRequest(GiftTaken,_goldGifts.Pending);
        else if(_giftWaiting&&_giftDraft!=null)
        {
            if(_giftDraft.IsGold&&!CanFundGold(_giftDraft))CancelGoldDraft("Gold gift cancelled. Check your balance and stay near the recipient.");
            else GiftRequest(GiftOffer,_giftDraft);
        }
        if(!GiftNative.CanReceive)return;
        // Iterates over a copy because delivered parcels are removed from _giftIncoming.
        foreach(GiftParcel parcel in new List<GiftParcel>(_giftIncoming.Values))
        {
            if(parcel.IsGold){ReceiveGoldGift(parcel);continue;}
            // A receipt with the same or a later day means this sender's slot is used. A matching
            // id is a repeat and is acked as success. Example: seen Day 5 id A and parcel Day 5 id
            // B acks false, so the sender gets the items back.
            if(_gifts.Seen.TryGetValue(parcel.SeenKey,out GiftStamp seen)&&seen.Day>=parcel.Day)
            {
                // Same id with a different hash means the recorded contents no longer match, so
                // processing stops with an exception.
                if(seen.Id==parcel.Id&&seen.Hash!=parcel.Hash)throw new InvalidDataException("Gift receipt data changed.");
                GiftRequestAck(parcel,seen.Id==parcel.Id||seen.Day>parcel.Day);_giftIncoming.Remove(parcel.Id);continue;
            }
            string saved=_gifts.Saved;
            try
            {
                // The receipt is recorded before delivery so a rollback undoes both together.
                GiftLedger.Remember(_gifts.Seen,parcel.SeenKey,parcel);
                bool mail=GiftNative.Deliver(parcel,SaveGifts,false);
                GiftNative.Notice("Received "+GiftNative.Description(parcel.Items)+" from "+parcel.FromName+(mail?". Sent to your mailbox.":"."),GiftNative.Read(parcel.Items).item.ID());
                _wire.Request(new BedPacket{Kind=GiftAck,World=_session,Id=parcel.Id,Flag=true,Name=mail?"mail":"inventory"});
                _giftIncoming.Remove(parcel.Id);
            }
            catch{_gifts=GiftLedger.Load(saved);throw;}
        }
    }
    private void GiftRequestAck(GiftParcel p,bool success)=>_wire.Request(new BedPacket{Kind=GiftAck,World=_session,Id=p.Id,Flag=success});
    /// <summary>
    /// Returns false only for packet kinds outside the gift range, so the caller can route them
    /// elsewhere. Every gift kind returns true, even when it is ignored.
    /// </summary>
    private bool ServerGift(int actor,BedPacket p)
    {
        if(p.Kind<GiftWelcome||p.Kind>GiftFinal)return false;
        try
        {
            if(_giftDisabled||_wire.PlayerFor(actor)==null)return true;
            if(p.Kind==GiftFinal)
            {
                // Final removes a job only once it is Done and only when it comes from the
                // parcel's sender.
                if(_giftJobs.TryGetValue(p.Id??"",out GiftJob done)&&done.Done&&_wire.PeerOwner(actor)==done.Parcel.From)_giftJobs.Remove(p.Id);
                return true;
            }
            if(p.Kind==GiftAck)
            {
                // Acks are accepted only from the recipient of a job the sender has already taken.
                if(!_giftJobs.TryGetValue(p.Id??"",out GiftJob accepted)||!accepted.Taken||_wire.PeerOwner(actor)!=accepted.Parcel.To)return true;
                // A failed ack on a gold gift is ignored, so gold jobs only become Done on
                // success.
                if(accepted.Parcel.IsGold&&(!GoldGiftSupported||!p.Flag))return true;
                accepted.Done=true;accepted.Mail=p.Name=="mail";accepted.Rejected=!p.Flag;accepted.Next=0;
                return true;
            }
            if(p.Kind!=GiftOffer&&p.Kind!=GiftTaken)return true;
            GiftParcel parcel=GiftParcel.Decode(p.Data);
            if(parcel.IsGold)
            {
                if(!GoldGiftSupported||!_wire.ActorFeatures(actor,GoldGiftCapability))throw new InvalidOperationException("Gold gifting requires Split Money and a compatible client.");
            }
            else GiftNative.Read(parcel.Items);
            if(parcel.Id!=p.Id||parcel.From!=_wire.PeerOwner(actor)||parcel.World!=_giftWorld)throw new InvalidOperationException("The gift session changed.");
            if(_giftJobs.TryGetValue(parcel.Id,out GiftJob job))
            {
                if(job.Parcel.From!=parcel.From||job.Parcel.To!=parcel.To||job.Parcel.Hash!=parcel.Hash)throw new InvalidOperationException("Gift contents changed.");
                // Next is reset and the method returns for every repeat. Only GiftTaken also marks
                // the job as taken.
                if(p.Kind==GiftTaken)job.Taken=true;job.Next=0;return true;
            }
            if(p.Kind==GiftOffer)
            {
                int recipient=GiftActor(parcel.To);
                NetworkGamePlayer self=_wire.PlayerFor(actor),other=recipient==int.MinValue?null:_wire.PlayerFor(recipient);
                int required=parcel.IsGold?GoldGiftCapability:32;
                // Both actors must have the required feature, be in the parcel's reported scene,
                // and stand within 2.5 units of each other. The squared distance is compared, so
                // the limit is 6.25.
                if(!_wire.ActorFeatures(actor,required)||recipient==int.MinValue||other==null||!_wire.ActorFeatures(recipient,required)||self.player==null||other.player==null||!_wire.InReportedArea(actor,parcel.Scene)||!_wire.InReportedArea(recipient,parcel.Scene)||(self.player.transform.position-other.player.transform.position).sqrMagnitude>2.5f*2.5f)
                    throw new InvalidOperationException("Approach an available player in the same area to give a gift.");
                if(!parcel.IsGold&&GiftLedger.Used(_giftBook.Sent,parcel.From+parcel.To,GameDay))
                    throw new InvalidOperationException("You have already given this player a gift today.");
                // The host overwrites the day and both display names with its own values instead
                // of trusting the client's.
                parcel.Day=GameDay;
                parcel.FromName=GiftNative.Clean(PropertyActorName(actor));parcel.ToName=GiftNative.Clean(PropertyActorName(recipient));
            }
            string pair=parcel.IsGold?parcel.SentKey:parcel.From+parcel.To;
            GiftLedger holder=parcel.IsGold?_goldBook:_giftBook;
            bool settled=holder.Sent.TryGetValue(pair,out GiftStamp receipt);
            // Taken without a live job, for example after jobs were cleared, is accepted only if a
            // saved host grant matches id, hash and day.
            if(p.Kind==GiftTaken&&(!settled||receipt.Id!=parcel.Id||receipt.Hash!=parcel.Hash||receipt.Day!=parcel.Day))
                throw new InvalidOperationException("No saved host grant matches this gift.");
            // At most 128 jobs are in flight; further offers are rejected.
            if(_giftJobs.Count>=128)throw new InvalidOperationException("Other gifts are finishing. Try again shortly.");
            if(parcel.IsGold)
            {
                if(settled&&receipt.Hash!=parcel.Hash)throw new InvalidOperationException("Gold gift contents changed.");
                // A repeated gold parcel keeps the day of its saved grant, so its hash and receipt
                // stay consistent.
                if(settled)parcel.Day=receipt.Day;
                else SaveGoldGrant(parcel);
            }
            else
            {
                GiftLedger.Remember(_giftBook.Sent,pair,parcel);SaveGiftBook();
            }
            // Each accepted parcel gets a fresh 120-second window to be taken.
            _giftJobs[parcel.Id]=new GiftJob{Parcel=parcel,Taken=p.Kind==GiftTaken,Until=Time.unscaledTime+120};
        }
        catch(Exception exception)
        {
            // Only offers get a GiftReject; failures on other kinds are logged and left to the
            // retry loop.
            if(p.Kind==GiftOffer)_wire.Send(actor,new BedPacket{Kind=GiftReject,World=_session,Id=p.Id,Name=exception.Message});
            else Debug.LogWarning("Gift transfer waiting: "+exception.Message);
        }
        return true;
    }
    private bool ClientGift(BedPacket p)
    {
        if(p.Kind<GiftWelcome||p.Kind>GiftFinal)return false;
        try
        {
            // Welcome sets the gift world only when its name parses as a GUID, and is handled even
            // while gifting is disabled.
            if(p.Kind==GiftWelcome){if(GiftParcel.GuidValue(p.Name)){_giftWorld=p.Name;ReadGoldGiftPeers(p);}return true;}
            if(_giftDisabled)return true;
            // A reject applies only to the current draft and only before the sender has committed
            // it as pending.
            if(p.Kind==GiftReject&&_giftDraft!=null&&p.Id==_giftDraft.Id&&(_giftDraft.IsGold?_goldGifts.Pending:_gifts.Pending)==null)
            {
                if(_giftDraft.IsGold)CancelGoldDraft(p.Name);else ReturnGiftSelection(p.Name);
                return true;
            }
            if(p.Kind!=GiftTake&&p.Kind!=GiftDelivery&&p.Kind!=GiftDone)return true;
            GiftParcel parcel=GiftParcel.Decode(p.Data);
            if(parcel.Id!=p.Id||parcel.World!=_giftWorld)return true;
            if(parcel.IsGold)
            {
                if(GoldGiftSupported)ClientGoldGift(p,parcel);
                return true;
            }
            GiftNative.Read(parcel.Items);
            // On Take, the sender commits the draft. The items are taken and the parcel is stored
            // as Pending in one rolled-back step, then Taken is acknowledged.
            if(p.Kind==GiftTake&&parcel.From==_wire.Owner)
            {
                if(_gifts.Pending!=null)
                {
                    // A repeated Take for the same pending parcel is just re-acknowledged.
                    if(_gifts.Pending.Id==parcel.Id)GiftRequest(GiftTaken,_gifts.Pending);
                    return true;
                }
                if(!_giftWaiting||_giftDraft==null||_giftDraft.Id!=parcel.Id||_giftDraft.To!=parcel.To||_giftDraft.Hash!=parcel.Hash)return true;
                string saved=_gifts.Saved;
                try
                {
                    _gifts.Pending=parcel;_gifts.Picker=_gifts.PickerWorld=_gifts.PickerName="";
                    GiftLedger.Remember(_gifts.Sent,parcel.SentKey,parcel);GiftNative.Take(parcel.Items,SaveGifts);
                }
                catch{_gifts=GiftLedger.Load(saved);throw;}
                _giftDraft=null;_giftWaiting=false;GiftRequest(GiftTaken,parcel);
            }
            else if(p.Kind==GiftDelivery&&parcel.To==_wire.Owner)
            {if(_giftIncoming.Count<32||_giftIncoming.ContainsKey(parcel.Id))_giftIncoming[parcel.Id]=parcel;}
            else if(p.Kind==GiftDone&&parcel.From==_wire.Owner)
            {
                if(_gifts.Pending==null)
                {
                    // No pending gift but a matching stamp means this Done was already handled, so
                    // only Final is re-sent.
                    if(_gifts.Sent.TryGetValue(parcel.SentKey,out GiftStamp settled)&&settled.Id==parcel.Id)GiftRequest(GiftFinal,parcel);
                    return true;
                }
                if(_gifts.Pending.Id!=parcel.Id||_gifts.Pending.Hash!=parcel.Hash)return true;
                GiftExperienceInfo info=null;
                // Without experience info for a successful gift, it returns with the gift still
                // pending and handles a later Done.
                if(p.Flag&&!GiftExperienceNative.TryInfo(parcel.Items,out info))return true;
                int xp=0;string saved=_gifts.Saved;
                try
                {
                    _gifts.Pending=null;
                    // Flag false means the recipient refused, so the items go back to the sender.
                    if(!p.Flag)GiftNative.Deliver(parcel,SaveGifts,false);
                    else
                    {
                        xp=GiftExperience.Claim(_gifts,info,GiftNative.Read(parcel.Items).amount,parcel.Day,parcel.World);
                        GiftExperienceNative.Apply(info.Skill,xp,SaveGifts);
                    }
                }
                catch{_gifts=GiftLedger.Load(saved);throw;}
                GiftRequest(GiftFinal,parcel);
                GiftNative.Notice(p.Flag?"You have given "+parcel.ToName+" "+GiftNative.Description(parcel.Items)+(p.Name=="mail"?". Delivered by mail.":".")+(xp>0?" +"+xp+" "+info.Skill+" XP.":""):"Gift returned: this player has already received your daily gift.",GiftNative.Read(parcel.Items).item.ID());
            }
        }
        catch(Exception exception)
        {
            Debug.LogWarning("Player gift pending: "+exception.Message);
            // After a failure, outgoing gift requests are held off for three seconds.
            _nextGift=Time.unscaledTime+3;
        }
        return true;
    }
    /// <summary>
    /// Gold needs gifting and gold both enabled and GoldGiftNative.SplitMoney set.
    /// </summary>
    private bool GoldGiftSupported=>!_giftDisabled&&!_goldDisabled&&GoldGiftNative.SplitMoney;
    private bool CanGiveGold(uint id)
    {
        // _goldGiftPeers holds netIds of peers that advertised gold support.
        return GoldGiftSupported&&_settings.GoldGiftingEnabled&&_goldGifts.Pending==null&&_goldGiftPeers.Contains(id)&&SocialNearby(id);
    }
    private void LoadGoldGifts(GameSave save)
    {
        // Starts from the adapter failure state; a load error below also disables gold without
        // discarding the saved data.
        _goldDisabled=_goldAdapterFailed;
        try
        {
            _goldGifts=GiftLedger.Load(save.GetProgressStringCharacter(GoldGiftKey));
            // Only the host keeps a grant book, stored under a key suffixed with the gift world.
            if(_wire.IsHost&&_giftWorld!=null)_goldBook=GiftLedger.Load(save.GetProgressStringCharacter(GoldGrantsKey+_giftWorld));
        }
        catch(Exception exception)
        {
            _goldDisabled=true;
            Debug.LogWarning("Gold gifts retained but unavailable: "+exception.Message);
        }
    }
    /// <summary>
    /// Writes the ledger into the character save and to file. On failure the previous string is put
    /// back before rethrowing.
    /// </summary>
    private static void WriteGoldLedger(string key,GiftLedger ledger)
    {
        GameSave save=GameSave.Instance;
        string saved=save.GetProgressStringCharacter(key);
        try{save.SetProgressStringCharacter(key,ledger.Saved);save.WriteCharacterToFile(false);}
        catch{save.SetProgressStringCharacter(key,saved);throw;}
    }
    private void SaveGoldGifts()=>WriteGoldLedger(GoldGiftKey,_goldGifts);
    private void SaveGoldGrant(GiftParcel parcel)
    {
        string saved=_goldBook.Saved;
        try
        {
            GiftLedger.Remember(_goldBook.Sent,parcel.SentKey,parcel);
            WriteGoldLedger(GoldGrantsKey+parcel.World,_goldBook);
        }
        catch{_goldBook=GiftLedger.Load(saved);throw;}
    }
    private bool CanFundGold(GiftParcel parcel)
    {
        LifePlayerRow r=_lifeRoster.Find(p=>p.Owner==parcel.To);
        // Checks the recipient is in the roster and giftable, the parcel's scene is the active
        // one, and the balance can take the deduction.
        return r!=null&&parcel.Scene==ScenePortalManager.ActiveSceneIndex&&CanGiveGold(r.NetId)&&GoldGiftNative.CanApply(-parcel.Gold);
    }
    private void ClientGoldGift(BedPacket packet,GiftParcel parcel)
    {
        if(packet.Kind==GiftTake&&parcel.From==_wire.Owner)
        {
            GiftParcel pending=_goldGifts.Pending;
            if(pending!=null)
            {
                if(pending.Id==parcel.Id&&pending.Hash==parcel.Hash)GiftRequest(GiftTaken,pending);
                return;
            }
            // Only a confirmed gold draft whose id, hash, recipient and world all match is
            // committed.
            if(!_giftWaiting||_giftDraft==null||!_giftDraft.IsGold||_giftDraft.Id!=parcel.Id||_giftDraft.Hash!=parcel.Hash||_giftDraft.To!=parcel.To||_giftDraft.World!=parcel.World)
                return;
            if(!CanFundGold(parcel)){CancelGoldDraft("Gold gift cancelled. Check your balance and stay near the recipient.");return;}
            string saved=_goldGifts.Saved;
            try
            {
                _goldGifts.Pending=parcel;
                GiftLedger.Remember(_goldGifts.Sent,parcel.SentKey,parcel);
                // The gold is deducted in the same rolled-back step that records the pending
                // parcel and the sent stamp.
                GoldGiftNative.Apply(-parcel.Gold,SaveGoldGifts,false);
            }
            catch{_goldGifts=GiftLedger.Load(saved);throw;}
            _giftDraft=null;_giftWaiting=false;
            GiftRequest(GiftTaken,parcel);
        }
        else if(packet.Kind==GiftDelivery&&parcel.To==_wire.Owner)
        {
            if(_giftIncoming.Count<32||_giftIncoming.ContainsKey(parcel.Id))_giftIncoming[parcel.Id]=parcel;
        }
        else if(packet.Kind==GiftDone&&packet.Flag&&parcel.From==_wire.Owner)
        {
            // Ignored unless the sent stamp matches the parcel's hash and day.
            if(!_goldGifts.Sent.TryGetValue(parcel.SentKey,out GiftStamp settled)||settled.Hash!=parcel.Hash||settled.Day!=parcel.Day)return;
            if(_goldGifts.Pending!=null&&_goldGifts.Pending.Id==parcel.Id)
            {
                GiftParcel removed=_goldGifts.Pending;
                try{_goldGifts.Pending=null;SaveGoldGifts();}
                catch{_goldGifts.Pending=removed;throw;}
                string message="You gave "+GiftNative.Clean(parcel.ToName)+" "+GoldAmount(parcel.Gold)+".";
                if(_goldPanel!=null&&_goldPanelGift==parcel.Id)_goldPanel.ShowStatus(message,GoldGiftNative.Balance);
                GiftNative.Notice(message,60000);
            }
            // Final is sent even when the pending parcel was already cleared, so repeated Done
            // packets still close the job.
            GiftRequest(GiftFinal,parcel);
        }
    }
    private void ReceiveGoldGift(GiftParcel parcel)
    {
        if(!GoldGiftSupported||parcel.World!=_giftWorld||parcel.To!=_wire.Owner)return;
        // A known receipt must match hash and day, and is then only re-acknowledged.
        if(_goldGifts.Seen.TryGetValue(parcel.SeenKey,out GiftStamp seen))
        {
            if(seen.Hash!=parcel.Hash||seen.Day!=parcel.Day)throw new InvalidDataException("Gold gift receipt changed.");
        }
        else if(!GoldGiftNative.CanApply(parcel.Gold))return;
        else
        {
            string saved=_goldGifts.Saved;
            try
            {
                GiftLedger.Remember(_goldGifts.Seen,parcel.SeenKey,parcel);
                GoldGiftNative.Apply(parcel.Gold,SaveGoldGifts,true);
            }
            catch{_goldGifts=GiftLedger.Load(saved);throw;}
            GiftNative.Notice("Received "+GoldAmount(parcel.Gold)+" from "+GiftNative.Clean(parcel.FromName)+".",60000);
        }
        _giftIncoming.Remove(parcel.Id);
        GiftRequestAck(parcel,true);
    }
    /// <summary>
    /// Serializes the netId of each gold-capable actor with a player as consecutive values from
    /// BinaryWriter.
    /// </summary>
    private byte[] GoldGiftPeers()
    {
        using MemoryStream stream=new MemoryStream();
        using(BinaryWriter writer=new BinaryWriter(stream))
        {
            foreach(int actor in _wire.Actors())
            {
                NetworkGamePlayer player=_wire.PlayerFor(actor);
                if(player!=null&&_wire.ActorFeatures(actor,GoldGiftCapability))
                    writer.Write(player.netId);
            }
            // ToArray is read inside the writer's using block, before the writer is disposed.
            return stream.ToArray();
        }
    }
}
