/*
 * Behaviour on the Loadout Chest piece, which keeps its loadouts as a byte array in the chest's
 * ZDO. Changes go through WithAccess, which queues the action and sends an access request to the
 * owning instance. That instance records a lock and hands ownership to the requester, and Update
 * runs the action once the grant, ownership and the granted data revision are all present locally.
 * Reads go through LoadoutStorage, and once the data fails to read, saving and dropping are
 * refused. The piece also supplies hover text, opens the menu on use and drops stored items when
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GearHeim
{
    public class LoadoutChest : MonoBehaviour, Hoverable, Interactable
    {
        // The loadouts live in the chest's ZDO.
        private const string DataKey = "GearHeim.Loadouts";
        /// <summary>
        /// These hold the lock holder's sender id and the network time the lock was taken, in
        /// ticks.
        /// </summary>
        private const string LockKey = "GearHeim.LockHolder";
        private const string LockTimeKey = "GearHeim.LockTime";
        private const string RpcRequest = "GearHeim_RequestAccess";
        private const string RpcResponse = "GearHeim_AccessResponse";

        // One chest = one customization source, so access is serialized: the owner grants exclusive use through
        // RPC_RequestAccess. The response revision is checked before running pending actions, closing the window
        // between granting and the owner's state snapshot landing.
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Seconds of Time.time to wait for a runnable grant before the queued action is dropped.
        /// </summary>
        private const float ResponseTimeout = 10f;

        /// <summary>
        /// Every registered chest. A chest is added in Awake only when a ZDO exists, and removed in
        /// OnDestroy.
        /// </summary>
        internal static readonly List<LoadoutChest> All = new();

        private ZNetView _nview;
        /// <summary>
        /// One queued action per chest; a second WithAccess call made while it waits is refused
        /// with a message.
        /// </summary>
        private Action _pending;
        private float _pendingSince;
        private bool _granted;
        private uint _grantedRevision;
        // Set once the stored data couldn't be read; the data is then left untouched.
        private bool _corrupt;

        /// <summary>
        /// Without a view or ZDO, the chest is neither registered nor wired for RPCs.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }
            All.Add(this);
            _nview.Register<long>(RpcRequest, RPC_RequestAccess);
            _nview.Register<bool, long>(RpcResponse, RPC_AccessResponse);
            var wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_onDestroyed += OnDestroyed;
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            if (_pending == null)
            {
                return;
            }
            // Ownership and ZDO data arrive separately, so all of these must hold; each frame
            // retries until they do.
            if (_granted && IsValid && _nview.IsOwner() && _nview.GetZDO().DataRevision >= _grantedRevision)
            {
                RunPending();
            }
            else if (Time.time - _pendingSince > ResponseTimeout)
            {
                // Example: an action requested at Time.time 100 with no runnable grant is dropped
                // on the first frame after 110.
                _pending = null;
                _granted = false;
                if (Player.m_localPlayer != null)
                {
                    LoadoutService.Message(Player.m_localPlayer, "The Loadout Chest didn't respond. Try again.");
                }
            }
        }

        internal bool IsValid => _nview != null && _nview.IsValid();

        internal Vector3 Position => transform.position;

        internal void WithAccess(Action action)
        {
            if (!IsValid)
            {
                return;
            }
            if (_pending != null)
            {
                LoadoutService.Message(Player.m_localPlayer, "Still waiting on the Loadout Chest...");
                return;
            }
            _pending = action;
            _pendingSince = Time.time;
            _granted = false;
            // Sent without a target, so the owning instance answers; RPC_RequestAccess ignores it
            // everywhere else.
            _nview.InvokeRPC(RpcRequest, Game.instance.GetPlayerProfile().GetPlayerID());
        }

        private void RPC_RequestAccess(long sender, long playerId)
        {
            if (!_nview.IsOwner())
            {
                return;
            }
            var zdo = _nview.GetZDO();
            var holder = zdo.GetLong(LockKey, 0);
            var now = ZNet.instance.GetTime();
            // Another sender's lock stands for 15 seconds, while the same sender, or anyone once
            // the lock is older, can take it. A missing time key reads as tick 0, far in the past,
            // so an unset lock counts as expired.
            var since = new DateTime(zdo.GetLong(LockTimeKey, 0));
            if (holder != 0 && holder != sender && now - since < LockTimeout)
            {
                _nview.InvokeRPC(sender, RpcResponse, false, 0L);
                return;
            }
            // The lock is written before the handover, so the state the requester waits for
            // includes it.
            zdo.Set(LockKey, sender);
            zdo.Set(LockTimeKey, now.Ticks);
            // Send the ZDO to the requester right away, so the revision it is told to wait for arrives promptly.
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            // The requester becomes the owner, so its edits are the ones that are saved.
            zdo.SetOwner(sender);
            // The revision is read after the lock writes, so the requester waits for state that
            // contains them.
            _nview.InvokeRPC(sender, RpcResponse, true, (long)zdo.DataRevision);
        }

        private void RPC_AccessResponse(long sender, bool granted, long revision)
        {
            if (_pending == null)
            {
                return;
            }
            // A refusal, or a chest that has become invalid, drops the queued action.
            if (!granted || !IsValid)
            {
                _pending = null;
                if (Player.m_localPlayer != null)
                {
                    LoadoutService.Message(Player.m_localPlayer, "Someone else is using that Loadout Chest.");
                }
                return;
            }
            _granted = true;
            _grantedRevision = (uint)revision;
            // Runs the action now if ownership and data have already arrived; otherwise a later
            // frame does.
            Update();
        }

        private void RunPending()
        {
            var action = _pending;
            _pending = null;
            _granted = false;
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                GearHeimPlugin.Log.LogError($"Loadout action failed: {e}");
            }
            finally
            {
                // The lock is released whether or not the action threw, as long as this instance
                // still owns the chest.
                if (IsValid && _nview.IsOwner())
                {
                    _nview.GetZDO().Set(LockKey, 0L);
                }
                LoadoutMenu.Refresh();
            }
        }

        internal List<StoredLoadout> Load() => Read(withItems: true);

        // Defs-only read for the hover prompt, which runs every frame.
        internal List<StoredLoadout> Peek() => Read(withItems: false);

        private List<StoredLoadout> Read(bool withItems)
        {
            if (!IsValid)
            {
                return new List<StoredLoadout>();
            }
            try
            {
                return LoadoutStorage.Read(_nview.GetZDO().GetByteArray(DataKey), withItems);
            }
            catch (Exception e)
            {
                // Writing back over data we couldn't read - another version's newer format - would destroy it.
                if (!_corrupt)
                {
                    GearHeimPlugin.Log.LogError($"Loadout Chest data is unreadable; leaving it untouched. {e}");
                }
                // The flag is never cleared, so Save and OnDestroyed refuse for the rest of this
                // object's life, and the error is logged only once.
                _corrupt = true;
                return new List<StoredLoadout>();
            }
        }

        internal bool Save(List<StoredLoadout> loadouts)
        {
            // Only the owner may write, which WithAccess arranges before running its action.
            if (!IsValid || !_nview.IsOwner() || _corrupt)
            {
                return false;
            }
            _nview.GetZDO().Set(DataKey, LoadoutStorage.Write(loadouts));
            return true;
        }

        internal bool IsCorrupt => _corrupt;

        // Unreadable data counts as stored items.
        internal bool HasStoredItems() => _corrupt || Peek().Any(l => l.ItemCount > 0);

        // Ward access at the chest's position.
        internal bool CanAccess(bool flash) => PrivateArea.CheckAccess(Position, 0f, flash, false);

        // Valid Loadout Chests inside the area, nearest first.
        internal static List<LoadoutChest> InArea(BaseArea area) => All
            .Where(c => c != null && c.IsValid && area.Contains(c.Position))
            .OrderBy(c => area.DistanceFrom(c.Position))
            .ToList();

        public string GetHoverText()
        {
            if (!IsValid)
            {
                return "";
            }
            if (!CanAccess(flash: false))
            {
                return Localization.instance.Localize("Loadout Chest\n$piece_noaccess");
            }
            var count = Peek().Count;
            // Checked after Peek, because Peek sets the flag on a failed read.
            var note = _corrupt ? "data unreadable" : count == 1 ? "1 loadout" : $"{count} loadouts";
            return Localization.instance.Localize($"Loadout Chest ( {note} )\n[<color=yellow><b>$KEY_Use</b></color>] Manage loadouts");
        }

        public string GetHoverName() => "Loadout Chest";

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold presses are ignored. A failed ward check, made with flash requested, still
            // returns true, so the use is consumed.
            if (hold || !IsValid)
            {
                return false;
            }
            if (!CanAccess(flash: true))
            {
                return true;
            }
            LoadoutMenu.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // Destroying the *furniture* must not silently eat what's stored in it.
        private void OnDestroyed()
        {
            // Only the owner drops the items, so other clients don't drop copies; unreadable data
            // is neither dropped nor erased.
            if (!IsValid || !_nview.IsOwner() || _corrupt)
            {
                return;
            }
            foreach (var loadout in Load())
            {
                foreach (var item in loadout.Items)
                {
                    // Once untagged, the dropped items are ordinary gear again, which makes them
                    // eligible for ChestSupply's matching.
                    Tags.Clear(item);
                    // Items are scattered within half a meter horizontally and lifted 0.5 to 1 m
                    // above the chest.
                    var offset = UnityEngine.Random.insideUnitSphere * 0.5f;
                    offset.y = Mathf.Abs(offset.y) + 0.5f;
                    ItemDrop.DropItem(item, item.m_stack, Position + offset, Quaternion.identity);
                }
            }
            // The data is emptied after dropping, so the items can't be dropped a second time.
            _nview.GetZDO().Set(DataKey, Array.Empty<byte>());
        }
    }
}
