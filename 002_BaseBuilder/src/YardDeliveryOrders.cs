/*
 * Routes delivery-app checkouts that use a custom store or a custom loading bay through the lobby
 * host. A guest captures its cart into a packet and sends it as a header-prefixed Base64 lobby
 * message. It then holds that packet as its single pending order until a matching result arrives,
 * the host session changes or a minute passes. The host validates each request and records it in
 * Decisions. It loads the cart into its own phone shop, writes a write-through receipt and calls
 * the native SubmitOrder, during which Stamp and CapturePayment act on the work in _committing.
 * Observe confirms the delivery and bank change before replying, while Tick drives lobby
 * attachment, session publishing, polling and timeouts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSteamworks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Math=System.Math;

namespace BaseBuilder;

// Native order checkout remains authoritative for purchase/stock consequences;
// this layer only admits already-positive real destinations and mutates the host UI synchronously.
internal static partial class YardDeliveryOrders
{
    /// <summary>
    /// Header prefixes every lobby message. MaxLines caps the distinct items per order and also
    /// sets the 24-character length of the journal folder name.
    /// </summary>
    const string Header = "S1BBO"; const string SessionKey="S1BB_OrderSession"; const int MaxLines=24;
    /// <summary>
    /// One cart entry. Lines sorts these by Id, so two captures of the same cart encode to the same
    /// text.
    /// </summary>
    internal sealed class Line { public string Id{get;set;}=""; public int Quantity{get;set;} public float Price{get;set;} }
    internal sealed class Packet
    {
        /// <summary>
        /// Protocol must stay 14 for Valid to accept the packet. Kind is "request" from a guest and
        /// "result" from the host.
        /// </summary>
        public int Protocol{get;set;}=14; public string Kind{get;set;}="request"; public string Session{get;set;}=""; public string Id{get;set;}=""; public string PlayerCode{get;set;}=""; public string Store{get;set;}=""; public string Property{get;set;}=""; public string Dock{get;set;}="";
        public int Index{get;set;} public string OriginalId{get;set;}="";
        public Line[] Items{get;set;}=Array.Empty<Line>(); public float Goods{get;set;} public float Fee{get;set;}
        public bool Accepted{get;set;} public string Reason{get;set;}="";
        /// <summary>
        /// Copies every field that Claim covers, so the guest's comparison with its pending request
        /// succeeds. Only Kind, Accepted and Reason differ from the request.
        /// </summary>
        internal Packet Result(bool accepted,string reason)=>new(){Kind="result",Protocol=Protocol,Session=Session,Id=Id,PlayerCode=PlayerCode,Store=Store,Property=Property,Dock=Dock,Index=Index,OriginalId=OriginalId,Items=Items,Goods=Goods,Fee=Fee,Accepted=accepted,Reason=reason};
    }
    /// <summary>
    /// The shop's loadingDockIndex is 1-based while the packet's Index is 0-based; for example,
    /// shop dock 2 becomes Index 1 and the GUID of LoadingDocks[1].
    /// </summary>
    internal static Packet Capture(DeliveryShop shop,string original="")=>new()
    {
        Session=_session,Id=Guid.NewGuid().ToString(),PlayerCode=Player.Local.PlayerCode,
        Store=shop.MatchingShop.ShopCode,Property=shop.destinationProperty.PropertyCode,
        Dock=shop.destinationProperty.LoadingDocks[shop.loadingDockIndex-1].GUID.ToString(),Index=shop.loadingDockIndex-1,
        OriginalId=original,Items=Lines(shop),Goods=shop.GetCartCost(),Fee=shop.GetDeliveryFee()
    };
    /// <summary>
    /// Host memory of every processed request, keyed by Key. A resent request returns its earlier
    /// Work instead of ordering twice. Entries are removed only by Clear, and Process caps the
    /// count at 4096.
    /// </summary>
    static readonly Dictionary<string,Work> Decisions=new(StringComparer.Ordinal);
    /// <summary>
    /// The callback is kept so that Detach can unsubscribe the same delegate it added.
    /// </summary>
    static ILobbyService? _service; static Il2CppSystem.Action<string>? _callback;
    /// <summary>
    /// The guest's one outstanding request; Submit refuses new orders while it is set.
    /// </summary>
    static Pending? _pending;
    /// <summary>
    /// The host work whose native SubmitOrder is running. Stamp and CapturePayment act only while
    /// this is set.
    /// </summary>
    static Work? _committing;
    /// <summary>
    /// _failure marks a checkout whose outcome is unknown and keeps HasUnsettled true until a new
    /// save is loaded or Clear runs. _next throttles Tick.
    /// </summary>
    static bool _failure; static string _session="", _save=""; static float _next;
    internal static bool Committing=>_committing!=null;
    internal static Player? CommittingActor=>_committing?.Actor;
    /// <summary>
    /// True only while a guest's order is being committed on the host.
    /// </summary>
    internal static bool SuppressHostUi=>_committing?.Remote==true;
    internal static bool HasUnsettled=>_failure || _pending!=null || Decisions.Values.Any(w=>w.InFlight);
    internal static string DiagnosticSummary=>$"decisions={Decisions.Count} (in flight {Decisions.Values.Count(w=>w.InFlight)}), pending={_pending!=null}, failure={_failure}";
    /// <summary>
    /// The failure message comes first. With no guest pending order, the unsettled state must come
    /// from host work in flight.
    /// </summary>
    internal static string BlockReason=>_failure?"a delivery checkout could not be confirmed (see the log)":_pending==null?"a delivery order is still settling":"your delivery order is waiting for the host";
    static bool Host=>BuilderMod.Instance?.IsHost==true;
    /// <summary>
    /// Allows a difference under 0.02, so 10.00 and 10.015 match but 10.00 and 10.03 do not. NaN or
    /// infinity never matches.
    /// </summary>
    static bool Close(float a,float b)=>float.IsFinite(a)&&float.IsFinite(b)&&Math.Abs(a-b)<.02f;
    static string Key(Packet p)=>p.Session+"/"+p.PlayerCode+"/"+p.Id;
    /// <summary>
    /// Encodes every identifying field except Kind, Accepted and Reason, so a request and its
    /// result give the same string.
    /// </summary>
    static string Claim(Packet p)=>Codec.Encode(new{p.Protocol,p.Session,p.Id,p.PlayerCode,p.Store,p.Property,p.Dock,p.Index,p.OriginalId,p.Items,p.Goods,p.Fee});
    static string Encode(Packet p)=>Header+Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(p)));
    /// <summary>
    /// The sender must be the current lobby owner. A zero sender or a zero lobby id is rejected.
    /// </summary>
    static bool FromHost(ulong sender)
    {
        ulong owner=NativeLobbyIdentity.Id;
        return sender!=0&&owner!=0&&SteamMatchmaking.GetLobbyOwner(new CSteamID(owner)).m_SteamID==sender;
    }
    /// <summary>
    /// The sender's id text must equal the packet's PlayerCode and appear among the lobby's player
    /// ids. It must also match a player whose network owner is authenticated, active and valid;
    /// otherwise null is returned and Receive drops the request.
    /// </summary>
    static Player? Known(ulong sender,string code)=>sender!=0&&code==sender.ToString(CultureInfo.InvariantCulture)&&(_service?.GetPlayerIds().Contains(code)==true)?
        Player.PlayerList.ToArray().FirstOrDefault(p=>p!=null&&p.PlayerCode==code&&p.Owner?.Authenticated==true&&p.Owner.IsActive&&p.Owner.IsValid):null;
    /// <summary>
    /// Dock GUIDs are compared as values, so formatting differences don't matter. Only work still
    /// in flight reserves a dock.
    /// </summary>
    internal static bool IsReserved(string dock)=>Decisions.Values.Any(w=>w.InFlight&&Guid.TryParse(w.Request.Dock,out var a)&&Guid.TryParse(dock,out var b)&&a==b);
    internal static bool Handles(DeliveryShop shop)=>shop.MatchingShop?.ShopCode=="basebuilder_bargain_yard"||(shop.destinationProperty!=null&&BuilderMod.Instance?.Deliveries?.IsCustomDestination(shop.destinationProperty.PropertyCode,shop.loadingDockIndex-1)==true);
    /// <summary>
    /// Keeps only entries with a positive selected quantity and orders them by ordinal Id. This
    /// makes the encoding deterministic for Claim and for the cart comparison in Receive.
    /// </summary>
    static Line[] Lines(DeliveryShop shop)=>
        shop.listingEntries.ToArray().Where(e=>e.SelectedQuantity>0).Select(e=>new Line{Id=e.MatchingListing.Item.ID,Quantity=e.SelectedQuantity,Price=e.MatchingListing.Price}).OrderBy(i=>i.Id,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Returns true when the order is accepted, handed to the host, or still being confirmed on the
    /// host. Returns false with a reason otherwise. Tick runs first so the service and session are
    /// current before the checks.
    /// </summary>
    internal static bool Submit(DeliveryShop shop,string original,out string reason)
    {
        reason="";
        Tick();
        if(HasUnsettled){reason="Wait for the host to finish the current order.";return false;}
        if(!YardDeliveryQueue.NativeLoaded||BuilderMod.Instance?.WorldReady!=true||Player.Local==null||Singleton<SaveManager>.Instance?.IsSaving==true)
            {reason="Wait for loading or saving to finish.";return false;}
        if(!shop.CanOrder(ref reason)||!YardDeliverySelection.Validate(shop,out reason))return false;
        // Valid also requires an empty OriginalId, so reorders are refused here with a clearer
        // message.
        if(!string.IsNullOrEmpty(original)){reason="Start a new delivery order from the cart.";return false;}
        // A guest needs the lobby service and a host-published session in "N" format (32 hex
        // digits) before it can send.
        if(!Host&&(_service==null||!Guid.TryParseExact(_session,"N",out _)))
            {reason="Waiting for the host's delivery service.";return false;}
        if(_session.Length==0)_session=Guid.NewGuid().ToString("N");
        var request=Capture(shop,original);
        // 3500 characters leaves room below the 4000-character limit of Send and Receive for the
        // extra fields of the result packet.
        if(request.Items.Length>MaxLines||Encode(request).Length>3500)
            {reason=$"Split this order: one delivery holds at most {MaxLines} different items.";return false;}
        if(!Valid(request)){reason="This cart can't be ordered as it is. Check the quantities and try again.";return false;}
        if(Host)
        {
            // The host processes its own order directly, with sender 0 and remote false.
            var work=Process(request,Player.Local,0,false);
            reason=work.Reply.Reason;
            // InFlight counts as success because Observe or Tick will settle the order later.
            return work.Done&&work.Reply.Accepted||work.InFlight;
        }
        // Pending is stored before sending, so a fast reply already finds it.
        _pending=new(){Request=request,Shop=shop,Sent=Time.realtimeSinceStartup};
        Send(request);
        shop.RefreshOrderButton();
        return true;
    }
    /// <summary>
    /// Ids must be in canonical "D" form and survive a round trip, so each order has one textual
    /// form and one Key. Items need positive bounded quantities, finite positive prices and
    /// distinct ids. Goods must be positive and Fee non-negative.
    /// </summary>
    static bool Valid(Packet p)=>p.Protocol==14&&p.Session==_session
        &&Guid.TryParseExact(p.Id,"D",out var requestId)&&requestId!=Guid.Empty&&requestId.ToString()==p.Id
        &&p.PlayerCode.Length is >0 and <=32&&p.Store.Length is >0 and <=80&&p.Property.Length is >0 and <=100
        &&Guid.TryParse(p.Dock,out var dock)&&dock!=Guid.Empty&&p.Index is >=0 and <128&&p.Items!=null&&p.Items.Length is >0 and <=MaxLines&&p.Items.All(i=>i!=null&&i.Id.Length is >0 and <=100&&i.Quantity>0&&i.Quantity<=ShopInterface.MAX_ITEM_QUANTITY&&float.IsFinite(i.Price)&&i.Price>0)
        &&p.Items.Select(i=>i.Id).Distinct(StringComparer.Ordinal).Count()==p.Items.Length
        &&float.IsFinite(p.Goods)&&p.Goods>0&&float.IsFinite(p.Fee)&&p.Fee>=0&&p.OriginalId.Length==0;
    /// <summary>
    /// Handles lobby messages. Messages that are oversized, lack the header or come with sender 0
    /// are ignored. Decode errors are only logged as warnings.
    /// </summary>
    static void Receive(string message,ulong sender)
    {
        if(sender==0||message.Length>4000||!message.StartsWith(Header,StringComparison.Ordinal))return;
        try
        {
            var p=Codec.Decode<Packet>(Encoding.UTF8.GetString(Convert.FromBase64String(message[Header.Length..])),1048576);
            if(p==null||!Valid(p))return;
            // The host replies only when the work is Done. For work still in flight, Observe or
            // Tick sends the answer later.
            if(Host&&p.Kind=="request")
            {
                var player=Known(sender,p.PlayerCode);if(player==null)return;
                var work=Process(p,player,sender,true);if(work.Done)Send(work.Reply);
            }
            else if(!Host&&p.Kind=="result"&&FromHost(sender)&&_pending!=null
                &&p.PlayerCode==Player.Local?.PlayerCode
                &&Claim(p)==Claim(_pending.Request))
            {
                var pending=_pending;_pending=null;
                if(p.Accepted)
                {
                    // The cart is cleared and the order animation played only if the guest's cart
                    // still holds exactly the sent items. An edited cart is kept, but the notice
                    // is still shown.
                    if(Codec.Encode(Lines(pending.Shop))==Codec.Encode(pending.Request.Items))
                    {pending.Shop.ResetCart();PlayerSingleton<DeliveryApp>.Instance.PlayOrderSubmittedAnim();
                    PlayerSingleton<DeliveryApp>.Instance.OnSubmitOrder(pending.Shop);}
                    BuilderMod.Instance?.Notify("Delivery ordered.",4);
                }else BuilderMod.Instance?.Notify(p.Reason,4);
                pending.Shop.RefreshOrderButton();
            }
        }
        catch(Exception ex){BuilderMod.Instance?.LoggerInstance.Warning("Protected delivery checkout: "+ex.Message);}
    }
    /// <summary>
    /// Snapshot of the host's visible phone shop: quantity text fields, the four total labels,
    /// dropdown values and captions, and the open and active flags. Process takes it before a
    /// remote checkout and puts it back afterwards.
    /// </summary>
    private sealed class VisibleCart
    {
        private readonly string[] _inputs;
        private readonly string[] _labels;
        private readonly int _destination,_dock;
        private readonly string _destinationCaption,_dockCaption;
        private readonly bool _open,_active;
        internal VisibleCart(DeliveryShop phone)
        {
            _inputs=phone.listingEntries.ToArray().Select(e=>e.QuantityInput.text).ToArray();
            _labels=Labels(phone);_destination=phone.DestinationDropdown.value;_dock=phone.LoadingDockDropdown.value;
            _destinationCaption=phone.DestinationDropdown.captionText.text;_dockCaption=phone.LoadingDockDropdown.captionText.text;
            _open=phone.IsOpen;_active=phone.gameObject.activeSelf;
        }
        static string[] Labels(DeliveryShop phone)=>[phone.ItemTotalLabel.text,phone.DeliveryFeeLabel.text,phone.OrderTotalLabel.text,phone.DeliveryTimeLabel.text];
        internal void Restore(DeliveryShop phone)
        {
            var entries=phone.listingEntries.ToArray();
            // Restoring by position needs the same entry count. The exception leaves Process from
            // its finally block.
            if(entries.Length!=_inputs.Length)throw new InvalidOperationException("Native checkout changed the host's catalogue while restoring its cart.");
            phone._IsOpen_k__BackingField=_open;if(phone.gameObject.activeSelf!=_active)phone.gameObject.SetActive(_active);
            // SetTextWithoutNotify writes the text without firing the input's change handlers.
            for(int i=0;i<entries.Length;i++)entries[i].QuantityInput.SetTextWithoutNotify(_inputs[i]);
            phone.ItemTotalLabel.text=_labels[0];phone.DeliveryFeeLabel.text=_labels[1];phone.OrderTotalLabel.text=_labels[2];phone.DeliveryTimeLabel.text=_labels[3];
            phone.DestinationDropdown.SetValueWithoutNotify(_destination);phone.LoadingDockDropdown.SetValueWithoutNotify(_dock);
            phone.DestinationDropdown.captionText.text=_destinationCaption;phone.LoadingDockDropdown.captionText.text=_dockCaption;
        }
        /// <summary>
        /// Lists at most 16 mismatches as "field expected= actual=" text. Process uses the result
        /// only for a log note.
        /// </summary>
        internal string Differences(DeliveryShop phone)
        {
            var found=new List<string>();
            void Check(string field,string expected,string actual){if(expected!=actual&&found.Count<16)found.Add(field+" expected="+expected+" actual="+actual);}
            var inputs=phone.listingEntries.ToArray().Select(e=>e.QuantityInput.text).ToArray();var labels=Labels(phone);
            Check("input-count",_inputs.Length.ToString(),inputs.Length.ToString());
            for(int i=0;i<Math.Min(_inputs.Length,inputs.Length);i++)Check("quantity-input["+i+"]",_inputs[i],inputs[i]);
            string[]names={"item-total","delivery-fee","order-total","delivery-time"};
            for(int i=0;i<labels.Length;i++)Check(names[i],_labels[i],labels[i]);
            Check("destination-dropdown",_destination.ToString(),phone.DestinationDropdown.value.ToString());
            Check("dock-dropdown",_dock.ToString(),phone.LoadingDockDropdown.value.ToString());
            Check("destination-caption",_destinationCaption,phone.DestinationDropdown.captionText.text);
            Check("dock-caption",_dockCaption,phone.LoadingDockDropdown.captionText.text);
            Check("shop-open",_open.ToString(),phone.IsOpen.ToString());Check("shop-active",_active.ToString(),phone.gameObject.activeSelf.ToString());
            return string.Join("; ",found);
        }
    }
    /// <summary>
    /// Host-side checkout. It returns either finished work carrying a reply, or work left in flight
    /// for Observe and Tick to settle.
    /// </summary>
    static Work Process(Packet packet,Player actor,ulong sender,bool remote)
    {
        // A repeated key with an identical claim returns the retained work, so a resend is
        // answered without ordering again. A different claim is refused and changes nothing.
        if(Decisions.TryGetValue(Key(packet),out var retained))
        {
            return Claim(retained.Request)==Claim(packet)?retained:new Work{Request=packet,Reply=packet.Result(false,"This order ID already belongs to a different cart."),Done=true};
        }
        var work=new Work{Request=packet,Reply=packet.Result(false,"The order could not be authorized."),Actor=actor,Sender=sender,Remote=remote};
        if(Decisions.Count>=4096){work.Reply=packet.Result(false,"Save and start a new lobby before placing more orders.");work.Done=true;return work;}
        // The work is registered before any checks, so a refused id cannot be reused later for
        // different content.
        Decisions.Add(Key(packet),work);

        DeliveryShop? phone=null;Il2CppScheduleOne.Property.Property? oldProperty=null;int oldDock=0;int[]? oldQuantities=null;
        VisibleCart? oldCart=null;YardDeliverySelection.Selection? oldSelection=null;
        try
        {
            string fail="";
            // Only one checkout runs at a time, and none runs during saving, busy inventories or
            // an unresolved failure.
            if(!Valid(packet)||!YardDeliveryQueue.NativeLoaded||BuilderMod.Instance?.WorldReady!=true||!Host||_failure||Singleton<SaveManager>.Instance?.IsSaving==true||BuilderMod.Instance.InventoriesBusy||Decisions.Values.Any(w=>w!=work&&w.InFlight))fail="Wait for the host's current operation to finish.";
            // The id must not already name a native delivery or any other recorded decision.
            if(fail.Length==0&&(actor.IsArrested||actor.PlayerCode!=packet.PlayerCode||NetworkSingleton<DeliveryManager>.Instance.GetDelivery(packet.Id)!=null||Decisions.Values.Any(w=>w!=work&&w.Request.Id==packet.Id)))fail="The requesting player or order identity changed.";
            phone=PlayerSingleton<DeliveryApp>.Instance.deliveryShops.ToArray().FirstOrDefault(s=>s.MatchingShop?.ShopCode==packet.Store);
            var property=Il2CppScheduleOne.Property.Property.Properties.ToArray().FirstOrDefault(p=>p!=null&&p.PropertyCode==packet.Property);
            // DestinationAllowed may fill in fail itself. Otherwise the generic store message is
            // used.
            if(fail.Length==0&&(phone==null||!YardDeliveryQueue.DestinationAllowed(property,packet.Index,actor,out fail,!remote)))fail=fail.Length>0?fail:"That store is unavailable.";
            if(fail.Length==0&&property.LoadingDocks[packet.Index].GUID.ToString()!=packet.Dock)fail="That loading bay changed. Select the destination again.";
            if(fail.Length==0&&phone!.MatchingShop.ShopCode!="basebuilder_bargain_yard"&&BuilderMod.Instance!.Deliveries?.IsCustomDestination(property.PropertyCode,packet.Index)!=true)fail="This order does not use a custom bay or Big John's.";
            if(fail.Length==0&&phone.MatchingShop.ShopCode=="basebuilder_bargain_yard")YardDailyOffers.Tick();
            // For the yard store, daily offers are refreshed first, then each item must still be
            // offered. For every store, each listing must be deliverable at the requested price
            // within 0.02.
            if(fail.Length==0&&packet.Items.Any(i=>phone.MatchingShop.GetListing(i.Id)?.CanBeDelivered!=true||!Close(phone.MatchingShop.GetListing(i.Id).Price,i.Price)||(phone.MatchingShop.ShopCode=="basebuilder_bargain_yard"&&!YardDailyOffers.Available(i.Id))))fail="The catalogue or daily price changed. Refresh your cart.";
            if(fail.Length>0){work.Done=true;work.Reply=packet.Result(false,fail);return work;}
            // Saves the host's own destination, dock and quantities. Remote orders also save the
            // visible UI and the selection.
            oldProperty=phone!.destinationProperty;oldDock=phone.loadingDockIndex;
            oldQuantities=phone.listingEntries.ToArray().Select(e=>e.SelectedQuantity).ToArray();
            if(remote){oldCart=new(phone);oldSelection=YardDeliverySelection.Snapshot(phone);}
            // InFlight is set before the phone is touched, so any later exception is treated in
            // catch as an unknown outcome.
            work.InFlight=true;work.Started=Time.realtimeSinceStartup;
            _committing=work;
            phone.destinationProperty=property;phone.loadingDockIndex=packet.Index+1;
            // Writes each entry's quantity straight to its backing field. Items missing from the
            // packet become 0.
            foreach(var entry in phone.listingEntries)entry._SelectedQuantity_k__BackingField=packet.Items.FirstOrDefault(i=>i.Id==entry.MatchingListing.Item.ID)?.Quantity??0;
            // The rebuilt cart must cost what the requester saw, within 0.02, or the order is
            // refused before any payment.
            if(!phone.CanOrder(ref fail)||!Close(phone.GetCartCost(),packet.Goods)||!Close(phone.GetDeliveryFee(),packet.Fee))
            {
                work.InFlight=false;work.Done=true;work.Reply=packet.Result(false,fail.Length>0?fail:"The order price changed. Refresh your cart.");
                return work;
            }
            work.BankBefore=NetworkSingleton<MoneyManager>.Instance.onlineBalance;
            work.BeforeOrders=NetworkSingleton<DeliveryManager>.Instance.Deliveries.ToArray().Select(d=>d.DeliveryID).OrderBy(id=>id,StringComparer.Ordinal).ToArray();
            // For example, goods 100, fee 20 and bank 150 give cost 120 and after 30, and 150
            // minus 30 matches 120, so checkout continues. A bank of 100 is below 120 and is
            // refused.
            float cost=packet.Goods+packet.Fee,after=work.BankBefore-cost;
            if(!float.IsFinite(cost)||!float.IsFinite(work.BankBefore)||cost<=0||work.BankBefore<cost||!Close(work.BankBefore-after,cost))
            {
                work.InFlight=false;work.Done=true;work.Reply=packet.Result(false,"The bank cannot pay this exact order total.");
                return work;
            }

            // The receipt is written before the native submit. CreateNew throws if a receipt for
            // this id already exists, which ends as an unresolved failure.
            Protect(work);
            // During this call, Stamp sets Attempted and renames the delivery, and CapturePayment
            // adds up payments.
            phone.SubmitOrder(packet.OriginalId);
            // No stamp means the native store created nothing. Bank and deliveries must then be
            // unchanged before the receipt is deleted and a refusal is sent.
            if(!work.Attempted)
            {
                if(work.BankBefore!=NetworkSingleton<MoneyManager>.Instance.onlineBalance
                    ||!NetworkSingleton<DeliveryManager>.Instance.Deliveries.ToArray()
                        .Select(d=>d.DeliveryID).OrderBy(id=>id,StringComparer.Ordinal)
                        .SequenceEqual(work.BeforeOrders!))
                    throw new InvalidOperationException("Native checkout changed bank or orders without its stable-identity stamp.");
                if(File.Exists(work.Journal))File.Delete(work.Journal);
                work.InFlight=false;work.Done=true;work.Reply=packet.Result(false,"The native store refused this order. No payment was made.");
                return work;
            }
            // Observe may confirm at once. Otherwise Tick keeps polling it.
            Observe(work);
        }
        catch(Exception ex)
        {
            // Once in flight, an exception leaves the outcome unknown. _failure is set and the
            // work stays in flight and not Done, so Tick later sends the final answer and saving
            // stays blocked.
            if(work.InFlight)
            {
                _failure=true;
                work.Reply=packet.Result(false,"Delivery checkout is unresolved; saving is protected. Retain the reported receipt and restore a matching complete save backup.");
                BuilderMod.Instance?.LoggerInstance.Error(work.Reply.Reason+" "+work.Journal+" "+ex);
            }
            else {work.Done=true;work.Reply=packet.Result(false,"The delivery service is unavailable. No payment was authorized.");}
        }
        finally
        {
            // Cleared first, so Stamp and CapturePayment stop acting on this work.
            _committing=null;
            // A remote order always puts the host's cart back. A local host's cart is put back
            // only when the order was refused and not left in flight.
            if(phone!=null&&oldQuantities!=null&&remote)
            {
                phone.destinationProperty=oldProperty!;phone.loadingDockIndex=oldDock;
                int index=0;foreach(var entry in phone.listingEntries)entry._SelectedQuantity_k__BackingField=oldQuantities[index++];
            }
            else if(phone!=null&&oldQuantities!=null&&!work.Reply.Accepted&&!work.InFlight)
            {
                phone.destinationProperty=oldProperty!;phone.loadingDockIndex=oldDock;
                int index=0;foreach(var entry in phone.listingEntries)entry._SelectedQuantity_k__BackingField=oldQuantities[index++];
            }
            if(phone!=null&&oldCart!=null)
            {
                string diff=oldCart.Differences(phone);
                if(diff.Length>0)BuilderMod.Instance?.Note("Restoring native host cart UI after remote checkout: "+diff[..Math.Min(1200,diff.Length)]);
                oldCart.Restore(phone);
            }
            if(phone!=null&&oldQuantities!=null)
            {
                // Remote orders restore the saved selection. Local orders capture the selection as
                // the checkout left it.
                if(remote)YardDeliverySelection.Restore(phone,oldSelection);else YardDeliverySelection.Capture(phone);
            }
        }
        return work;
    }
    /// <summary>
    /// Success needs a native delivery carrying the request id with the same destination, dock and
    /// items. The bank must also have dropped by the cost, or captured payments must total the cost
    /// in absolute value. The receipt is then deleted and the order accepted.
    /// </summary>
    static void Observe(Work work)
    {
        if(!work.InFlight||_failure)return;
        var native=NetworkSingleton<DeliveryManager>.Instance?.GetDelivery(work.Request.Id);
        float cost=work.Request.Goods+work.Request.Fee;
        bool balance=Close(NetworkSingleton<MoneyManager>.Instance.onlineBalance,work.BankBefore-cost)
            ||(work.PaymentSeen&&Close(Math.Abs(work.Paid),cost));
        if(native!=null&&native.DestinationCode==work.Request.Property
            &&native.LoadingDockIndex==work.Request.Index
            &&native.LoadingDock?.GUID.ToString()==work.Request.Dock
            &&NativeItemsMatch(native,work.Request)&&balance)
        {
            if(File.Exists(work.Journal))File.Delete(work.Journal);
            work.InFlight=false;work.Done=true;work.Reply=work.Request.Result(true,"");
            if(work.Remote)Send(work.Reply);
        }
    }
    /// <summary>
    /// Valid forbids duplicate ids, so equal lengths plus exactly one match per requested id and
    /// quantity pair give a one-to-one match.
    /// </summary>
    static bool NativeItemsMatch(DeliveryInstance delivery,Packet request)=>
        delivery.Items!=null&&delivery.Items.Length==request.Items.Length
        &&request.Items.All(i=>delivery.Items.Count(n=>n.String==i.Id&&n.Int==i.Quantity)==1);
    /// <summary>
    /// Outside a commit, every delivery passes unchanged. During one, a delivery differing from the
    /// authorized store name, destination, dock or items throws. A match marks the work Attempted
    /// and takes the request id, so Observe can find it.
    /// </summary>
    internal static bool Stamp(DeliveryInstance delivery)
    {
        if(_committing==null)return true;
        var request=_committing.Request;
        var addressedShop=PlayerSingleton<DeliveryApp>.Instance.deliveryShops.ToArray()
            .First(s=>s.MatchingShop?.ShopCode==request.Store).MatchingShop.ShopName;
        if(delivery.StoreName!=FurnitureTrader.NormalizeName(addressedShop)
            ||delivery.DestinationCode!=request.Property||delivery.LoadingDockIndex!=request.Index
            || delivery.LoadingDock?.GUID.ToString()!=request.Dock
            ||!NativeItemsMatch(delivery,request))
            throw new InvalidOperationException("Native checkout no longer matches its authorized cart/dock.");
        _committing.Attempted=true;
        delivery.DeliveryID=request.Id;return true;
    }
    /// <summary>
    /// Adds up every finite amount reported during a commit. Observe compares the absolute total
    /// with the cost.
    /// </summary>
    internal static void CapturePayment(float amount)
    {
        if(_committing==null||!float.IsFinite(amount))return;
        _committing.Paid+=amount;_committing.PaymentSeen=true;
    }
    /// <summary>
    /// Clears _failure, then moves this save's leftover pending receipts into "resolved" with a UTC
    /// timestamp suffix. If that fails, _failure stays set and saving remains blocked.
    /// </summary>
    static void ResolveInterruptedCheckouts()
    {
        string root=JournalRoot();_failure=false;
        try
        {
            if(!Directory.Exists(root))return;
            var pending=Directory.GetFiles(root,"*.pending.json");if(pending.Length==0)return;
            var resolved=Path.Combine(root,"resolved");
            Directory.CreateDirectory(resolved);
            foreach(var journal in pending)
                File.Move(journal,Path.Combine(resolved,Path.GetFileNameWithoutExtension(journal)+"-"+
                    DateTime.UtcNow.ToString("yyyyMMddHHmmss",CultureInfo.InvariantCulture)+".json"));
            BuilderMod.Instance?.LoggerInstance.Msg($"Closed {pending.Length} interrupted delivery checkout record(s) from an earlier session; the loaded save was never saved mid-checkout, so it is unaffected. Records kept in {resolved}.");
        }
        catch(Exception ex){_failure=true;BuilderMod.Instance?.LoggerInstance.Error("An interrupted delivery checkout record could not be closed; saving is protected: "+ex.Message);}
    }
    /// <summary>
    /// One folder per save, named by the first 24 hex characters of the SHA-256 of the upper-cased
    /// full save path, so paths that differ only in case share a folder.
    /// </summary>
    static string JournalRoot()=>Path.Combine(MelonEnvironment.UserDataDirectory,"BaseBuilder","DeliveryOrderReceipts",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(_save).ToUpperInvariant()))).Substring(0,MaxLines));
    /// <summary>
    /// Runs after the work is in flight, so a missing save path ends as an unresolved failure.
    /// WriteThrough and Flush(true) put the receipt on disk before the native checkout runs.
    /// </summary>
    static void Protect(Work work)
    {
        if(_save.Length==0)throw new InvalidOperationException("The loaded save path is unavailable.");
        string root=JournalRoot();Directory.CreateDirectory(root);
        work.Journal=Path.Combine(root,Guid.Parse(work.Request.Id).ToString("N")+".pending.json");
        byte[] bytes=Encoding.UTF8.GetBytes(Codec.Encode(new{Request=work.Request,BankBefore=work.BankBefore,Save=_save}));
        using var file=new FileStream(work.Journal,FileMode.CreateNew,FileAccess.Write,FileShare.None,
            bufferSize:4096,FileOptions.WriteThrough);
        file.Write(bytes);file.Flush(true);
    }
    sealed class Work
    {
        internal Packet Request=null!;internal Packet Reply=null!;internal Player? Actor;internal ulong Sender;
        internal bool InFlight,Done,Remote,Attempted,PaymentSeen;internal float BankBefore,Started,Paid;
        internal string Journal="";internal string[] BeforeOrders=Array.Empty<string>();
    }
    /// <summary>
    /// Tick sets EpochChanged when the host publishes a different session.
    /// </summary>
    sealed class Pending{internal Packet Request=null!;internal DeliveryShop Shop=null!;internal float Sent;internal bool EpochChanged;}
    /// <summary>
    /// Enforces the same 4000-character limit as Receive. With no service attached, the message is
    /// dropped.
    /// </summary>
    static void Send(Packet packet){
        string payload=Encode(packet);if(payload.Length>4000)throw new InvalidOperationException("Delivery receipt exceeded the transport limit.");
        _service?.SendMessage(payload);
    }
    /// <summary>
    /// Runs at most twice a second. It reattaches the message callback when the lobby service
    /// instance changes, compared by native pointer, and detaches it outside a lobby.
    /// </summary>
    internal static void Tick()
    {
        float now=Time.realtimeSinceStartup;if(now<_next)return;_next=now+.5f;
        var lobby=Singleton<Lobby>.Instance;var service=lobby?.IsInLobby==true?lobby._lobbyService:null;
        if(service==null)Detach();
        else if(_service?.Pointer!=service.Pointer)
        {Detach();_service=service;_callback=(Il2CppSystem.Action<string>)new Action<string>(m=>Receive(m,SteamMessageSender.Sender));_service.OnLobbyMessage+=_callback;}
        if(Host)
        {
            // A newly loaded save first closes the receipts an earlier session left behind.
            string save=BuilderMod.Instance!.LoadedSavePath??"";
            if(save.Length>0&&save!=_save){_save=save;ResolveInterruptedCheckouts();}
            // Guests order under the session the host publishes in the lobby.
            if(_session.Length==0)_session=Guid.NewGuid().ToString("N");
            // Republishes the session whenever the lobby data differs from it.
            if(_service!=null&&_service.GetLobbyData(SessionKey)!=_session)lobby!.SetLobbyData(SessionKey,_session);
            foreach(var work in Decisions.Values.Where(w=>w.InFlight&&!w.Done).ToArray())
            {
                Observe(work);
                // Unconfirmed after 30 seconds, or failed, the outcome stays unknown: the work stays in
                // flight so saving stays blocked, and the player gets a final answer.
                if(work.Done||!_failure&&now-work.Started<30f)continue;
                if(!_failure){_failure=true;BuilderMod.Instance.LoggerInstance.Error($"Delivery checkout {work.Request.Id} for player {work.Request.PlayerCode} (sender {work.Sender}) was not confirmed; saving is protected. Receipt: {work.Journal}");}
                work.Done=true;work.Reply=work.Request.Result(false,"Delivery checkout is unresolved; saving is protected. Retain the reported receipt and restore a matching complete save backup.");
                if(work.Remote)Send(work.Reply);else BuilderMod.Instance.Notify(work.Reply.Reason,4);
            }
            return;
        }
        // A new host session means the host restarted its delivery service and can no longer answer
        // the pending request; without an answer after a minute it is given up too.
        string session=_service?.GetLobbyData(SessionKey)??"";
        // A guest adopts whatever session the host publishes, including an empty one.
        if(session!=_session){_session=session;if(_pending!=null)_pending.EpochChanged=true;}
        if(_pending==null||!_pending.EpochChanged&&now-_pending.Sent<60f)return;
        var pending=_pending;_pending=null;pending.Shop.RefreshOrderButton();
        BuilderMod.Instance?.Notify((pending.EpochChanged?"The host's delivery service restarted.":"The host did not answer your delivery order.")+" Check your deliveries before ordering again.",4);
    }
    static void Detach()
    {
        // Unsubscribe errors are swallowed, so the fields are always cleared.
        if(_service!=null&&_callback!=null)try{_service.OnLobbyMessage-=_callback;}catch{}
        _service=null;_callback=null;
    }
    /// <summary>
    /// Forgets all state, including retained decisions and the failure flag.
    /// </summary>
    internal static void Clear(){Detach();_pending=null;_committing=null;Decisions.Clear();_session=_save="";_failure=false;_next=0;}
}
