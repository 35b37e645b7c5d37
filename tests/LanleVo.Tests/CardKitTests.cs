/*
 * Checks the CardKit plug-in inside the shared hosted game: its start-up log and Harmony patches,
 * what CardKitApi.Register refuses, and what a registered card becomes once a level is loaded.
 * Each card test makes a throwaway card with Make, registers it and loads Snake through Level,
 * then inspects card.Asset. The asset is a copy of its carrier's catalog entry with the card's own
 * texts. Spawning it writes a negative marker into affixIndex and calls the card's OnSpawn, while
 * a GameModifier card calls OnApply in place of its carrier's effect.
 */
using System;
using System.Linq;
using Game;
using HarmonyLib;
using LanleVo.CardKit;
using LanleVo.FishyCards;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using UnityEngine;
using Xunit;
using static LanleVo.Tests.Shared;

namespace LanleVo.Tests
{
    [Collection("Host")]
    public class CardKitTests
    {
        readonly HostFixture host;

        public CardKitTests(HostFixture host) => this.host = host;

        // Rarity Off keeps the test cards out of every draft.
        static Card Make(string name, CardKind kind = CardKind.Trap) =>
            new Card { Guid = Guid.NewGuid().ToString(), Name = name, Description = name + " text.", Kind = kind, Rarity = CardRarity.Off, Carrier = kind == CardKind.Trap ? "Crate" : null };

        // Registered before the level loads: its ObstacleManager wakes and builds the deck.
        static PlayerData Level(Card card)
        {
            CardKitApi.Register(card);
            // The first player returned by Lobby(1) is the owner passed to every spawn below.
            var player = GameFlow.Lobby(1)[0];
            GameFlow.LoadLevel("Snake");
            return player;
        }

        [Fact]
        public void StartsPatchedAndLogsReady()
        {
            Assert.Contains("[Info   :Slip & Skid - CardKit] CardKit ready.", host.Log);
            Assert.DoesNotMatch(@"\[Error *:Slip & Skid - CardKit\]", host.Log);
            // Counts every method whose patch owners include the CardKit id, so at least six patch
            // targets must be in place.
            Assert.True(Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(CardKitPlugin.Guid)) >= 6);
        }

        [Fact]
        public void RegisterRefusesBadCardsAndStoresNothing()
        {
            // The count taken first shows that none of the refused cards below is left behind in
            // CardKitApi.All.
            int before = CardKitApi.All.Count;
            Assert.Throws<ArgumentNullException>(() => CardKitApi.Register(null));
            // Refused: a malformed Guid, a missing Name, an existing card's Guid differing only in
            // letter case, and a GameModifier with no OnApply handler.
            foreach (var bad in new[]
            {
                new Card { Guid = "not-a-guid", Name = "Bad Guid" },
                new Card { Guid = Guid.NewGuid().ToString() },
                new Card { Guid = FishyCardsPlugin.CoconutGuid.ToUpperInvariant(), Name = "Twin" },
                new Card { Guid = Guid.NewGuid().ToString(), Name = "Idle", Kind = CardKind.GameModifier },
            })
                Assert.Throws<ArgumentException>(() => CardKitApi.Register(bad));
            Assert.Equal(before, CardKitApi.All.Count);
        }

        [Fact]
        public void RegisteredCardIsClonedFromItsCarrierWithItsTextsAndThumbnail()
        {
            var card = Make("Mud Patch!");
            // A 5 x 3 PNG, so the decoded thumbnail's size below shows the card's own image was
            // used.
            card.ThumbnailPng = new Texture2D(5, 3, TextureFormat.RGBA32, false).EncodeToPNG();
            Level(card);
            var d = card.Asset;
            Assert.Contains(d, ObstacleManager.instance.allowedObstacleDescriptions);
            // The asset name is "CardKit_" plus the card name with its space and "!" dropped: "Mud
            // Patch!" gives "CardKit_MudPatch".
            Assert.Equal("CardKit_MudPatch", d.name);
            Assert.Same(Catalog("Crate").prefab, d.prefab);
            Assert.Equal(0, d.maxQuantity);
            Assert.Equal(("Mud Patch!", "Mud Patch! text."), (d.displayName.GetLocalizedString(), d.description.GetLocalizedString()));
            // The copy gets its own localized strings, so the Crate's own name is unchanged.
            Assert.Equal("Crate", Catalog("Crate").displayName.GetLocalizedString());
            Assert.Equal((5, 3), (d.thumbnail.width, d.thumbnail.height));

            var menu = ObstacleSelectionMenu.instance;
            // Show takes (index, card) pairs and matching (index, affix) pairs; a null affix is
            // passed for the single card.
            menu.Show(new[] { (0, d) }, new (int, ObstacleAffixDescription)[] { (0, null) });
            Assert.Equal(("Mud Patch!", "Mud Patch! text."), (menu.elements[0].nameLabel.text, menu.elements[0].descriptionLabel.text));
            menu.Hide();
        }

        [Fact]
        public void SpawnMarksTheCardRunsOnSpawnAndAppliesTheRealAffix()
        {
            var card = Make("Marked");
            (Obstacle obstacle, CardContext context) seen = default;
            card.OnSpawn = (o, ctx) => seen = (o, ctx);
            var player = Level(card);
            // The card's position in CardKitApi.All is the slot encoded in its spawn marker.
            int slot = CardKitApi.All.ToList().IndexOf(card);

            var o = card.Asset.Spawn(player, new Vector3(0f, 0f, 20f), Quaternion.identity, Vector3.one, true, 1);
            // The marker is -(1000 + (1,000,000 + slot) * 100 + affix); for slot 3 and affix 1 it
            // is -(1000 + 100,000,300 + 1) = -100,001,301.
            Assert.Equal(-(1000 + (1_000_000 + slot) * 100 + 1), o.affixIndex.Value);
            Assert.Same(o, seen.obstacle);
            Assert.Equal((card, player, true), (seen.context.Card, seen.context.Owner, seen.context.IsServer));
            // Even though affixIndex now holds the marker, affix 1 is still applied and scales the
            // obstacle by 1.5.
            Assert.True(o.transform.localScale == Vector3.one * 1.5f);

            // A game card keeps its index and the game's own affix.
            var plain = Catalog("Crate").Spawn(player, new Vector3(0f, 0f, 30f), Quaternion.identity, Vector3.one, true, 2);
            // A game card's spawn is not marked: affixIndex stays 2 and that affix scales it by
            // 0.6.
            Assert.Equal(2, plain.affixIndex.Value);
            Assert.True(plain.transform.localScale == Vector3.one * 0.6f);
        }

        [Fact]
        public void ModifierCardRunsOnApplyInsteadOfItsCarrier()
        {
            var card = Make("Calm", CardKind.GameModifier);
            CardContext applied = null;
            card.OnApply = ctx => applied = ctx;
            var player = Level(card);
            // A GameModifier card is carried on DashCountIncrease's prefab.
            Assert.Equal("GameModifier_DashCountIncrease", card.Asset.prefab.name);
            int dashes = player.controller.dashCount;

            var o = Place(player, card.Asset, Vector3.up * 10f);
            Assert.Equal((o, player), (applied.Obstacle, applied.Owner));
            // The carrier's effect does not run for the card, so the dash count is unchanged,
            // while placing the carrier itself adds one dash.
            Assert.Equal(dashes, player.controller.dashCount);

            Place(player, Catalog("GameModifier_DashCountIncrease"), Vector3.up * 10f);
            Assert.Equal(dashes + 1, player.controller.dashCount);
        }
    }
}
