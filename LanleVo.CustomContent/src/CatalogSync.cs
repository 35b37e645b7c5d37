using System;
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using World;

namespace LanleVo.CustomContent
{
    internal static class CatalogSync
    {
        private const string CatalogMessage = "LanleVo.GoodCards.Catalog";
        private const string RequestMessage = "LanleVo.GoodCards.CatalogRequest";
        private const string ReplyMessage = "LanleVo.GoodCards.CatalogReply";

        private static CustomMessagingManager _registeredWith;

        // The host, per connected client: when we sent a catalog, whether they
        // answered and which of our cards they're missing.
        private sealed class ClientState
        {
            public float SentAt;
            public bool Answered;
            public bool WarnedNoMod;
            public HashSet<string> Missing = new();
        }

        private static readonly Dictionary<ulong, ClientState> Clients = new();

        // Host: the client cards to keep out of every draft (clients missing;
        // when a player has no Good Cards at all, EVERY Good Cards card).
        private static HashSet<string> _excluded = new();
        private static bool _excludeOurCards;

        // Client: what the host has, seen once per session.
        private static List<string> _hostCards;
        private static List<string> _hostSurfaces;

        private static float _connectedAt = -1f;
        private static bool _requested;

        // 15 seconds: generous enough for the slowest client we care about.
        private const float AnswerTimeout = 15f;

        internal static string Key(ObstacleDescription d)
        {
            // A null or destroyed description still gets a key, so a hole in the list keeps its
            // slot in the catalog.
            if (!d) return "null";
            // Id and name together, so two cards sharing an id or a name still get distinct keys;
            // NameOf takes back the part after the first slash.
            return d.id + "/" + d.name;
        }

        private static string Key(Surface s)
            => s ? s.name : "null";

        // The host's draft filter: cards some player is missing and, while a
        // player without Good Cards is here, every Good Cards card.
        internal static bool IsExcluded(ObstacleDescription d)
            => d && ((_excludeOurCards && CardRegistry.SlotOf(d) >= 0) || (_excluded.Count > 0 && _excluded.Contains(Key(d))));

        // Once a frame: register our messages with the running NetworkManager,
        // then do the host's or the client's part.
        internal static void Update()
        {
            var nm = NetworkManager.Singleton;
            // Not listening means no session; a manager that was registered before is then reset
            // so the next session starts clean.
            var mm = nm && nm.IsListening ? nm.CustomMessagingManager : null;
            if (mm == null)
            {
                if (_registeredWith != null)
                    ResetSession();
                return;
            }
            // A different CustomMessagingManager means a new session, and handlers have to be
            // registered again on that instance.
            if (mm != _registeredWith)
            {
                // A new session: whatever the host had last time is old news.
                ResetSession();
                mm.RegisterNamedMessageHandler(CatalogMessage, Guard.Handler("CatalogSync", OnCatalog));
                mm.RegisterNamedMessageHandler(RequestMessage, Guard.Handler("CatalogSync", OnRequest));
                mm.RegisterNamedMessageHandler(ReplyMessage, Guard.Handler("CatalogSync", OnReply));
                _registeredWith = mm;
            }

            if (nm.IsServer)
                UpdateHost(nm);
            else
                UpdateClient(nm);
        }

        private static void ResetSession()
        {
            _registeredWith = null;
            Clients.Clear();
            _excluded = new HashSet<string>();
            _excludeOurCards = false;
            _hostCards = null;
            _hostSurfaces = null;
            _connectedAt = -1f;
            _requested = false;
        }

        // Host: catalogs go out to players as they connect; players who leave
        // are forgotten, and one who doesn't answer in time is taken to lack
        // Good Cards.
        private static void UpdateHost(NetworkManager nm)
        {
            var changed = false;

            foreach (var id in nm.ConnectedClientsIds)
            {
                // The host does not send a catalog to itself; clients already tracked keep their
                // state, so each gets one catalog on connecting.
                if (id == nm.LocalClientId || Clients.ContainsKey(id)) continue;
                Clients[id] = new ClientState();
                SendCatalog(id);
            }

            // ToList copies the keys first, because removing from Clients while enumerating it
            // would throw.
            foreach (var gone in Clients.Keys.Where(id => !nm.ConnectedClientsIds.Contains(id)).ToList())
            {
                Clients.Remove(gone);
                changed = true;
            }

            foreach (var pair in Clients)
            {
                var state = pair.Value;
                // A player times out once: after the warning, or after any reply, this check is
                // skipped for good.
                if (state.Answered || state.WarnedNoMod) continue;
                // Unscaled time, so a paused or slowed game doesn't stretch the timeout.
                if (Time.unscaledTime - state.SentAt < AnswerTimeout) continue;
                state.WarnedNoMod = true;
                changed = true;
                Plugin.Log.LogWarning($"CatalogSync: player {pair.Key} never answered, so they don't have Good Cards {Plugin.Version}. Good Cards cards won't be drafted while they're here.");
            }

            if (changed) RebuildExclusions();
        }

        private static void RebuildExclusions()
        {
            // Every card some player is missing, and every Good Cards card
            // while a player who never answered is here.
            _excluded = new HashSet<string>(Clients.Values.SelectMany(c => c.Missing));
            // A late reply sets Answered, which lifts the blanket exclusion even though
            // WarnedNoMod stays true.
            _excludeOurCards = Clients.Values.Any(c => c.WarnedNoMod && !c.Answered);
        }

        // The host's lists changed: players already here get the new catalog.
        internal static void OnHostListsChanged()
        {
            var nm = NetworkManager.Singleton;
            if (!nm || !nm.IsListening || !nm.IsServer) return;
            // ToList because SendCatalog can write to Clients.
            foreach (var id in Clients.Keys.ToList())
                SendCatalog(id);
        }

        private static void SendCatalog(ulong client)
        {
            var cards = ObstacleManager.instance ? ObstacleManager.instance.allowedObstacleDescriptions : null;
            var surfaces = SurfaceManager.instance ? SurfaceManager.instance.surfaces : null;
            // Without a card list nothing is sent and SentAt is left as it was, so the timeout
            // still counts from the earlier send, or from zero.
            if (cards == null) return;
            // A send restarts that client's timeout; OnRequest adds the client first so this is
            // recorded.
            if (Clients.TryGetValue(client, out var state))
                state.SentAt = Time.unscaledTime;

            // Kilobytes at pooling scale; 1 MiB max for headroom.
            using var writer = new FastBufferWriter(4096, Allocator.Temp, 1024 * 1024);
            // Message layout: version, card count, card keys, surface count, surface keys.
            // OnCatalog reads it in this order.
            writer.WriteValueSafe(Plugin.Version);
            writer.WriteValueSafe(cards.Length);
            foreach (var d in cards)
                writer.WriteValueSafe(Key(d));
            if (surfaces != null)
            {
                writer.WriteValueSafe(surfaces.Length);
                for (var i = 0; i < surfaces.Length; i++)
                    writer.WriteValueSafe(Key(surfaces[i]));
            }
            else
                writer.WriteValueSafe(0);

            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(CatalogMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // A client that got no catalog yet asks for one.
        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            if (!NetworkManager.Singleton.IsServer) return;
            // A request can come before UpdateHost has seen the client, so the state is made here.
            if (!Clients.ContainsKey(sender))
                Clients[sender] = new ClientState();
            SendCatalog(sender);
        }

        private static void OnReply(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string version);
            reader.ReadValueSafe(out int count);
            // A bad or oversized count drops the whole reply before anything is allocated or
            // stored.
            if (!FitsInReader(reader, count)) return;
            var missing = new HashSet<string>();
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string key);
                missing.Add(key);
            }

            if (!Clients.TryGetValue(sender, out var state))
                Clients[sender] = state = new ClientState();
            state.Answered = true;
            state.Missing = missing;
            RebuildExclusions();

            if (version != Plugin.Version)
                Plugin.Log.LogWarning($"CatalogSync: player {sender} has Good Cards {version}, you have {Plugin.Version}. Everyone should run the same version.");
            if (missing.Count > 0)
                Plugin.Log.LogWarning($"CatalogSync: player {sender} is missing {missing.Count} of your cards (other mods?), so they won't be drafted: {string.Join(", ", missing.Select(NameOf))}");
            else
                Plugin.Log.LogInfo($"CatalogSync: player {sender} has every card you have");
        }

        // --- client --------------------------------------------------------

        private static void UpdateClient(NetworkManager nm)
        {
            if (!nm.IsConnectedClient) return;
            if (_connectedAt < 0f)
                _connectedAt = Time.unscaledTime;
            // The client waits just over 3 seconds for the host's own catalog before asking, and
            // asks only once per session.
            if (_hostCards != null || _requested || Time.unscaledTime - _connectedAt <= 3f) return;

            _requested = true;
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            nm.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void OnCatalog(ulong sender, FastBufferReader reader)
        {
            if (NetworkManager.Singleton.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string version);
            reader.ReadValueSafe(out int count);
            // Each count is checked before its list is sized; a bad count leaves the previous host
            // lists in place.
            if (!FitsInReader(reader, count)) return;
            var cards = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string key);
                cards.Add(key);
            }
            reader.ReadValueSafe(out int surfaceCount);
            if (!FitsInReader(reader, surfaceCount)) return;
            var surfaces = new List<string>(surfaceCount);
            for (var i = 0; i < surfaceCount; i++)
            {
                reader.ReadValueSafe(out string key);
                surfaces.Add(key);
            }

            // The lists are stored only after both were fully read, so a truncated message never
            // leaves half a catalog.
            _hostCards = cards;
            _hostSurfaces = surfaces;

            if (version != Plugin.Version)
                Plugin.Log.LogWarning($"CatalogSync: the host has Good Cards {version}, you have {Plugin.Version}. Everyone should run the same version.");
            var missing = ApplyCards(ObstacleManager.instance);
            ApplySurfaces(SurfaceManager.instance);
            SendReply(missing);
        }

        // Every string takes at least one byte of the message, so a count of
        // entries can't exceed what is left to read.
        private static bool FitsInReader(FastBufferReader reader, int count)
            => count >= 0 && count <= reader.Length - reader.Position;

        private static void SendReply(List<string> missing)
        {
            var nm = NetworkManager.Singleton;
            // Only a connected client replies; the host never sends itself a reply.
            if (!nm || !nm.IsListening || nm.IsServer) return;

            using var writer = new FastBufferWriter(1024, Allocator.Temp, 1024 * 1024);
            writer.WriteValueSafe(Plugin.Version);
            writer.WriteValueSafe(missing.Count);
            foreach (var key in missing)
                writer.WriteValueSafe(key);
            nm.CustomMessagingManager.SendNamedMessage(ReplyMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // Our lists were rebuilt: put them back in the host's order and tell
        // the host which of its cards we still don't have.
        internal static void OnClientListsChanged()
        {
            var nm = NetworkManager.Singleton;
            // Nothing is done until the host's catalog has arrived; OnCatalog applies the lists
            // itself then.
            if (!nm || !nm.IsListening || nm.IsServer || _hostCards == null) return;

            var missing = ApplyCards(ObstacleManager.instance);
            ApplySurfaces(SurfaceManager.instance);
            SendReply(missing);
        }

        // The host's cards, in the host's order, so that lookups by index
        // match the host's. Cards the host has that we don't become
        // placeholders (removing a card would shift everyone after it).
        // Returns the host cards we don't have.
        private static List<string> ApplyCards(ObstacleManager manager)
        {
            var missing = new List<string>();
            if (!manager || _hostCards == null || manager.allowedObstacleDescriptions == null) return missing;

            var local = manager.allowedObstacleDescriptions;
            // Placeholders from an earlier pass are left out, so each is put back only in its host spot.
            var list = Reorder(local.Where(d => !Placeholders.ContainsValue(d)).ToArray(), _hostCards, Key, key =>
            {
                missing.Add(key);
                return Placeholder(key, local);
            }, out var extra);
            // The array is replaced only when the order or contents differ, so an identical list
            // keeps the same array.
            if (!list.SequenceEqual(local))
            {
                manager.allowedObstacleDescriptions = list.ToArray();
                Plugin.Log.LogInfo($"CatalogSync: card list put in the host's order ({_hostCards.Count} cards)");
            }

            if (missing.Count > 0)
                Plugin.Log.LogWarning($"CatalogSync: the host has {missing.Count} cards you don't (install the same card mods as the host): {string.Join(", ", missing.Select(NameOf))}");
            if (extra > 0)
                Plugin.Log.LogInfo($"CatalogSync: you have {extra} cards the host doesn't; they won't come up in this lobby");
            return missing;
        }

        private static void ApplySurfaces(SurfaceManager manager)
        {
            // An empty host surface list leaves the local surfaces alone rather than clearing
            // them.
            if (!manager || _hostSurfaces == null || manager.surfaces == null || _hostSurfaces.Count == 0) return;

            var local = manager.surfaces;
            var missingCount = 0;
            var surfaces = Reorder(local, _hostSurfaces, Key, _ =>
            {
                missingCount++;
                // Surfaces have no placeholder; the manager's default surface takes the missing
                // spot.
                return manager.defaultSurface;
            }, out _);
            if (!surfaces.SequenceEqual(local))
            {
                manager.surfaces = surfaces.ToArray();
                Plugin.Log.LogInfo($"CatalogSync: surface list put in the host's order ({_hostSurfaces.Count} surfaces)");
            }
            if (missingCount > 0)
                Plugin.Log.LogWarning($"CatalogSync: the host has {missingCount} road surfaces you don't (other mods?)");
        }

        // Arrange local entries into the host's order: entries matched to the
        // host's keys first (missing ones filled in by the callback), the
        // leftovers after and counted in 'extra'.
        private static List<T> Reorder<T>(T[] local, List<string> hostKeys, Func<T, string> key, Func<string, T> missing, out int extra)
        {
            // Taken flags let duplicate keys match separate local entries, in order, instead of
            // the same entry twice.
            var taken = new bool[local.Length];
            // For example, 4 local entries and 6 host keys with 3 matches give 6 host-ordered
            // entries plus 1 extra: 7 in all.
            var list = new List<T>(Math.Max(local.Length, hostKeys.Count));
            foreach (var wanted in hostKeys)
            {
                var index = -1;
                for (var i = 0; i < local.Length; i++)
                {
                    if (taken[i] || key(local[i]) != wanted) continue;
                    index = i;
                    break;
                }
                if (index >= 0)
                {
                    taken[index] = true;
                    list.Add(local[index]);
                }
                else
                    list.Add(missing(wanted));
            }
            extra = 0;
            for (var i = 0; i < local.Length; i++)
                if (!taken[i])
                {
                    list.Add(local[i]);
                    extra++;
                }
            return list;
        }

        // --- placeholders ---------------------------------------------------

        // Placeholder descriptions stand in for host cards we don't have: they
        // sit in the host's spot, so lookups stay in sync, but are never
        // handed out (maxQuantity 0) and show as "Missing card".
        // Cached per card.
        private static readonly Dictionary<string, ObstacleDescription> Placeholders = new();

        private static ObstacleDescription Placeholder(string key, ObstacleDescription[] local)
        {
            // The destroyed check rebuilds a cached placeholder whose object was unloaded.
            if (Placeholders.TryGetValue(key, out var cached) && cached)
                return cached;

            // Any ordinary-type real card of ours, doing nothing; the prefab
            // is never relevant (maxQuantity 0 means it is never spawned).
            var source = local.FirstOrDefault(d => d && d.type == ObstacleType.Ordinary && d.maxQuantity != 0)
                ?? local.FirstOrDefault(d => d);
            if (!source) return null;
            var missing = UnityEngine.Object.Instantiate(source);
            missing.name = "GoodCards_Missing_" + NameOf(key);
            // Keeps the copy alive when Unity unloads unused assets, since only this cache refers
            // to it.
            missing.hideFlags = HideFlags.DontUnloadUnusedAsset;
            missing.maxQuantity = 0;
            CardText.Register(missing.displayName, "Missing card");
            CardText.Register(missing.description, $"The host has a card you don't (<color=#E0204A>{NameOf(key)}</color>). Install the same card mods as the host.");
            Placeholders[key] = missing;
            return missing;
        }

        private static string NameOf(string key)
        {
            var slash = key.IndexOf('/');
            return slash < 0 ? key : key[(slash + 1)..];
        }
    }

        [HarmonyLib.HarmonyPatch(typeof(ObstacleManager), "Awake")]
        internal static class CatalogSyncObstacleManagerPatch
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(ObstacleManager __instance)
            {
                Guard.Run("CatalogSync", () =>
                {
                    // Only the live instance counts; an Awake on a second manager is ignored.
                    if (ObstacleManager.instance != __instance) return;
                    CatalogSync.OnHostListsChanged();
                    CatalogSync.OnClientListsChanged();
                });
            }
        }

    [HarmonyLib.HarmonyPatch(typeof(SurfaceManager), "Awake")]
    internal static class CatalogSyncSurfaceManagerPatch
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Postfix(SurfaceManager __instance)
        {
            Guard.Run("CatalogSync", () =>
            {
                // Same rule as the obstacle patch: only the current SurfaceManager triggers a
                // resync.
                if (SurfaceManager.instance != __instance) return;
                CatalogSync.OnHostListsChanged();
                CatalogSync.OnClientListsChanged();
            });
        }
    }
}
