/*
 * Runs the Fishy Cards plug-in inside the shared host and checks what it does. Each test builds a
 * lobby and level through GameFlow, steps frames with FrameDriver, and then reads back the
 * plug-in's log, the GUI text it drew and the network messages it queued. The coconut tests build
 * a race with RaceWith. They then tap Q or hand-deliver coconut messages through NetworkDriver,
 * and inspect the messages the plug-in sent in reply. Where earlier tests may already have logged
 * a line, a test counts matches before and after its own action instead of expecting a fixed
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using Game.Levels;
using HarmonyLib;
using LanleVo.CardKit;
using LanleVo.FishyCards;
using Menus.UI;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LanleVo.Tests.Shared;

namespace LanleVo.Tests
{
    [Collection("Host")]
    public class FishyCardsTests
    {
        /// <summary>
        /// Shared by every test of the "Host" collection. Its Log re-reads the whole log file on
        /// each access, so every read includes all lines written so far.
        /// </summary>
        readonly HostFixture host;

        public FishyCardsTests(HostFixture host) => this.host = host;

        /// <summary>
        /// First throws if no registered card has the Guid, so a card that failed to register fails
        /// the test right here.
        /// </summary>
        static ObstacleDescription Asset(string guid) => CardKitApi.All.First(c => c.Guid == guid).Asset;
        /// <summary>
        /// The line is escaped so that characters such as '.' in "spawn." match only themselves.
        /// Because the log is re-read on each call, the count includes lines written since the
        /// previous call.
        /// </summary>
        int Count(string line) => Regex.Matches(host.Log, Regex.Escape(line)).Count;
        /// <summary>
        /// Compares exact text against every entry of GUI.drawn. A label that differs only in case
        /// or punctuation does not count.
        /// </summary>
        static bool Drawn(string text) => GUI.drawn.Any(d => d.text == text);
        /// <summary>
        /// Keeps only the coconut message names. ToList takes a snapshot, so messages sent after a
        /// read do not change a list already taken.
        /// </summary>
        static List<(string name, ulong to, byte[] bytes)> Sent => NetworkDriver.Outbox.Where(m => m.name.StartsWith("lanlevo.coconut.")).ToList();

        // A race on Snake where the players hold only the given cards (by Guid, index = player), placed to start the race.
        static IReadOnlyList<PlayerData> RaceWith(int local, int remote, params string[] hands)
        {
            // The returned players are indexed the same way as `hands`, so hands[i] goes to
            // players[i].
            var players = GameFlow.Lobby(local, remote);
            GameFlow.LoadLevel("Snake");
            GameFlow.Draft();
            // Each player's drafted card is removed, so that afterwards they hold only the cards
            // given in `hands`.
            foreach (var p in players) ObstacleManager.Delete(p.currentObstacle);
            // One frame lets the deletions take effect before the new cards are spawned.
            FrameDriver.Step();
            // A player left without a card has no turn to take, as when the draft gives none.
            for (int i = 0; i < players.Count; i++)
                if (i < hands.Length && hands[i] != null) Asset(hands[i]).Spawn(players[i], Vector3.up * 10f, Quaternion.identity, Vector3.one, false, 0);
                else players[i].placedObstacle.Value = true;
            // Placing is reached only once every player has either spawned a card or been marked
            // as placed by the loop above.
            GameFlow.Place();
            return players;
        }

        /// <summary>
        /// Binds FakeCheckpoint/ForceInDraft with a default of true if it is not bound yet, and
        /// sets it to true. Disposing the result puts back the value it had before.
        /// </summary>
        static IDisposable ForceInDraft() => With(FishyCardsPlugin.Guid, "FakeCheckpoint", "ForceInDraft", true);

        [Fact]
        public void StartRegistersTheCardsPatchesAndAHudThatOutlivesScenes()
        {
            Assert.Contains("[Info   :Slip & Skid - Fishy Cards] Fishy cards registered.", host.Log);
            // No line from the plug-in that starts with "Patch" may appear in the log.
            Assert.DoesNotContain("Fishy Cards] Patch", host.Log);
            Assert.All(new[] { FishyCardsPlugin.FakeCheckpointGuid, FishyCardsPlugin.TrapThiefGuid, FishyCardsPlugin.CoconutGuid }, g => Assert.Contains(CardKitApi.All, c => c.Guid == g));
            // Counts the methods whose Harmony patch info lists this plug-in's id as an owner.
            // Adding or dropping a patch changes the expected 15.
            Assert.Equal(15, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(FishyCardsPlugin.Guid)));
            // FindObjectsOfTypeAll also sees inactive and scene-less objects. SingleOrDefault
            // throws if two objects have this name, so a HUD created twice fails here.
            GameObject Hud() => Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(g => g && g.name == "FishyCards_Hud");
            var hud = Hud();
            // Loading the main menu changes scene. The HUD found before must still be alive
            // afterwards (Unity's bool conversion is false for a destroyed object) and must be the
            // same object.
            GameFlow.MainMenu();
            Assert.True(hud);
            Assert.Same(hud, Hud());
        }

        [Fact]
        public void FakeCheckpointLooksRealToOthersIsNoCheckpointAndSendsTheCarBack()
        {
            using (ForceInDraft())
            {
                var player = GameFlow.Lobby(1)[0];
                GameFlow.LoadLevel("Snake");
                GameManager.instance.StartGame();
                var slot = ObstacleSelectionMenu.instance.elements[0];
                // Before the draft, the slot holding the fake card shows the plain checkpoint name
                // and description.
                Assert.Same(Asset(FishyCardsPlugin.FakeCheckpointGuid), slot.Description);
                Assert.Equal(("Checkpoint", "A checkpoint every car must pass."), (slot.nameLabel.text, slot.descriptionLabel.text));

                GameFlow.Draft();
                // After the draft, the same slot shows the card's own name and trap description.
                Assert.Equal(("Fake Checkpoint", "Trap: whoever drives through it goes back to spawn."), (slot.nameLabel.text, slot.descriptionLabel.text));
                FrameDriver.Step();
                Assert.True(Drawn("FAKE CHECKPOINT"));

                // The cast throws if the drafted obstacle is not an ObstacleCheckpoint. `gate` is
                // the checkpoint inside that card.
                var gate = ((ObstacleCheckpoint)player.currentObstacle).checkPoint;
                GameFlow.Place();
                // Across the road's centre line, which the race drives, whatever size the draft's random affix gave it.
                var card = gate.transform.parent;
                // Only x changes, so height and distance along the road stay where placing put
                // them.
                card.position = new Vector3(0f, card.position.y, card.position.z);
                FrameDriver.Step();
                // The fake gate must not be listed among the level's checkpoints, so passing it is
                // not needed to finish.
                Assert.DoesNotContain(gate, LevelManager.instance.levelDefinition.checkpoints);
                // Counted before the race, since an earlier test may already have logged the same
                // line.
                int sentBack = Count("Fake Checkpoint: Player 1 sent back to spawn.");
                GameFlow.Race();
                Assert.Equal(sentBack + 1, Count("Fake Checkpoint: Player 1 sent back to spawn."));
                // Being sent back once does not stop the car from finishing the race.
                Assert.True(player.finishedRace.Value);
            }
        }

        [Fact]
        public void FinishingCountsTheRealCheckpointsOnly()
        {
            using (ForceInDraft())
            {
                var player = GameFlow.Lobby(1)[0];
                GameFlow.LoadLevel("Snake");
                GameFlow.Draft();
                // A real checkpoint gate is spawned with no owner, so the level tracks two
                // checkpoint slots.
                Catalog("CheckpointGate").Spawn(null, new Vector3(0f, 0f, 30f), Quaternion.identity, Vector3.one, true, 0);
                FrameDriver.Step();
                player.ClearCheckpoints();
                // ClearCheckpoints resets both tracked slots to zero.
                Assert.Equal(new ulong[] { 0, 0 }, player.passedCheckPoints);
                Assert.False(player.PassedAllCheckPoints());
                // Marking only the first slot is enough for PassedAllCheckPoints, so the other
                // slot is not counted toward finishing.
                player.passedCheckPoints[0] = 1;
                Assert.True(player.PassedAllCheckPoints());
            }
        }

        [Fact]
        public void TrapThiefTakesAnotherPlayersTrapAndColours()
        {
            var players = GameFlow.Lobby(2);
            GameFlow.LoadLevel("Snake");
            var (thief, victim) = (players[0], players[1]);
            // The victim's spikes sit 2 m from where the thief's card is then placed.
            var spikes = Place(victim, Catalog("Spikes"), new Vector3(0f, 0f, 30f));
            var card = Place(thief, Asset(FishyCardsPlugin.TrapThiefGuid), new Vector3(2f, 0f, 30f));
            // Both the owner reference and the networked owner index now point to the thief.
            Assert.Equal((thief, thief.playerIndex.Value), (spikes.playerInfos, spikes.playerInfosIndex.Value));
            // The spikes' renderer now carries the thief's primary colour as its _Color.
            Assert.Equal(thief.primaryColor.Value, spikes.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_Color"));
            Assert.Contains("Trap Thief: Player 1 stole Spikes from Player 2.", host.Log);
            FrameDriver.Step();
            // After a frame the stolen spikes still exist and the Trap Thief card itself is gone.
            Assert.True(spikes && !card);

            // Only a trap that can kill, and not one's own.
            int nothing = Count("Trap Thief: nothing to steal here.");
            // A crate cannot kill and the second spikes already belong to the thief, so this card
            // finds nothing to take.
            var crate = Place(victim, Catalog("Crate"), new Vector3(0f, 0f, 55f));
            var own = Place(thief, Catalog("Spikes"), new Vector3(-2f, 0f, 55f));
            Place(thief, Asset(FishyCardsPlugin.TrapThiefGuid), new Vector3(2f, 0f, 55f));
            Assert.Equal(nothing + 1, Count("Trap Thief: nothing to steal here."));
            // Neither object changes owner.
            Assert.Equal((victim, thief), (crate.playerInfos, own.playerInfos));
        }

        [Fact]
        public void CoconutIsThrownWithQAtTheNearestRacerAheadAndPopsIt()
        {
            // Two local players and one remote. Only player 0 gets the coconut; the others are
            // marked as placed without a card.
            var players = RaceWith(2, 1, FishyCardsPlugin.CoconutGuid);
            var (thrower, victim, far) = (players[0], players[1], players[2]);
            // Single throws unless exactly one coconut card exists in the scene.
            var card = Kept();
            Assert.Contains("Player 1 holds a coconut for this race.", host.Log);
            FrameDriver.Step();
            Assert.True(card);
            Assert.True(Drawn("Press Q to throw the coconut!"));

            var from = thrower.controller.sphereRigidbody.position;
            // Zero frames leaves both cars exactly 15 m and 30 m ahead when the throw happens, so
            // the nearest racer ahead is `victim`.
            Drive(victim, from + Vector3.forward * 15f, frames: 0);
            Drive(far, from + Vector3.forward * 30f, frames: 0);
            // Clearing the outbox means Sent only sees messages caused by this throw.
            NetworkDriver.Outbox.Clear();
            InputDriver.Tap(Key.Q);
            FrameDriver.Step();
            // The launch is addressed to client 1.
            Assert.Contains(Sent, m => m.name == "lanlevo.coconut.launch" && m.to == 1);
            Assert.Matches(@"Coconut \d+ thrown by player 0 at player 1\.", host.Log);
            Assert.True(Drawn("COCONUT INCOMING!"));

            // Waits up to 120 frames for the coconut to reach the victim.
            Assert.True(GameFlow.RunUntil(() => victim.isDead.Value, 120));
            Assert.Contains(Sent, m => m.name == "lanlevo.coconut.pop" && m.to == 1);
            // The hit scores one point for the thrower.
            Assert.Equal(1, GameManager.instance.ScoreOf(thrower).Total);

            GameFlow.Race();
            GameFlow.ScoreBoard();
            // After the race and the scoreboard, the kept coconut card no longer exists.
            Assert.False(card);

            Obstacle Kept() => UnityEngine.Object.FindObjectsOfType<Obstacle>().Single(o => o.description == Asset(FishyCardsPlugin.CoconutGuid));
        }

        [Fact]
        public void RemoteThrowAndHitGoThroughTheMessagesAndAThrowWithoutACoconutDoesNothing()
        {
            // The local player gets no card and the remote player holds the coconut.
            var players = RaceWith(1, 1, null, FishyCardsPlugin.CoconutGuid);
            var (local, remote) = (players[0], players[1]);
            NetworkDriver.Outbox.Clear();
            // The local player has no coconut, so Q sends nothing.
            InputDriver.Tap(Key.Q);
            FrameDriver.Step();
            var at = local.controller.sphereRigidbody.position + Vector3.back * 20f;
            // Client 1 sends a throw that names the local player's index. Together with the Q tap
            // above, this must produce no coconut message.
            NetworkDriver.Deliver("lanlevo.coconut.throw", 1, Message(0, local.playerIndex.Value, -1, at, Vector3.back, 44f));
            Assert.Empty(Sent);

            // The same throw, naming the remote player's own index, is accepted and sends exactly
            // one launch.
            NetworkDriver.Deliver("lanlevo.coconut.throw", 1, Message(0, remote.playerIndex.Value, -1, at, Vector3.back, 44f));
            var launch = Assert.Single(Sent);
            // The message writes the coconut id first as an int, so it is read back from the
            // launch's first four bytes.
            int id = BitConverter.ToInt32(launch.bytes, 0);
            // A hit with that id on the local player kills them, sends a pop as the last coconut
            // message, and scores one point for the remote thrower.
            NetworkDriver.Deliver("lanlevo.coconut.hit", 1, Message(id, local.playerIndex.Value, at));
            Assert.True(local.isDead.Value);
            Assert.Equal("lanlevo.coconut.pop", Sent.Last().name);
            Assert.Equal(1, GameManager.instance.ScoreOf(remote).Total);
        }

        [Fact]
        public void AClientCannotThrowAnotherPlayersCoconut()
        {
            var local = RaceWith(1, 1, FishyCardsPlugin.CoconutGuid)[0];
            NetworkDriver.Outbox.Clear();
            // Both the throw and the launch come from client 1 but name the local player, who owns
            // the coconut, so both are ignored.
            NetworkDriver.Deliver("lanlevo.coconut.throw", 1, Message(0, local.playerIndex.Value, -1, Vector3.zero, Vector3.forward, 44f));
            NetworkDriver.Deliver("lanlevo.coconut.launch", 1, Message(9, local.playerIndex.Value, -1, Vector3.zero, Vector3.forward, 44f));
            Assert.Empty(Sent);
            // The ignored messages did not use up the local coconut, so Q still launches it.
            InputDriver.Tap(Key.Q);
            FrameDriver.Step();
            Assert.Contains(Sent, m => m.name == "lanlevo.coconut.launch");
        }

        [Fact]
        public void TheCoconutAndItsBrokenHalvesFaceOutward()
        {
            var players = RaceWith(2, 0, FishyCardsPlugin.CoconutGuid);
            Drive(players[1], players[0].controller.sphereRigidbody.position + Vector3.forward * 15f, frames: 0);
            InputDriver.Tap(Key.Q);
            FrameDriver.Step();
            // Checks the meshes under a "Body" object whose parent is a thrown coconut named
            // "Coconut ...".
            Assert.All(Meshes(t => t.parent.name == "Body" && t.parent.parent.name.StartsWith("Coconut ")), m => Assert.True(FacesOut(m)));
            Assert.True(GameFlow.RunUntil(() => players[1].isDead.Value, 120));
            // After the pop, the same check runs on the meshes of the broken halves.
            Assert.All(Meshes(t => t.parent.name == "Coconut half"), m => Assert.True(FacesOut(m)));

            static List<Mesh> Meshes(Func<Transform, bool> under)
            {
                // Distinct checks a shared mesh once. NotEmpty fails the test if the filter finds
                // nothing, instead of passing an empty Assert.All.
                var found = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.transform.parent && under(f.transform)).Select(f => f.sharedMesh).Distinct().ToList();
                Assert.NotEmpty(found);
                return found;
            }
            // No triangle's front (Unity's winding) looks back toward the mesh's centre; the thin ones at the husk's dented pole stand edge-on.
            static bool FacesOut(Mesh m)
            {
                var (v, t) = (m.vertices, m.GetTriangles(0));
                for (int i = 0; i < t.Length; i += 3)
                {
                    // The cross product of the two edges from the first vertex gives the face
                    // normal in Unity's clockwise-front winding.
                    var n = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    // The sum of the three vertices points from the mesh origin toward the
                    // triangle's centroid. A triangle fails only if its normal is more than 120
                    // degrees from that direction (dot below -0.5); a face pointing straight
                    // inward gives -1.
                    if (Vector3.Dot(n.normalized, (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]).normalized) < -0.5f) return false;
                }
                return true;
            }
        }

        [Fact]
        public void TheThrowIsAPlayerActionNamedAndRebindableInTheControlsMenu()
        {
            var players = GameFlow.Lobby(2);
            // The action's id is pinned, so regenerating or renaming the action fails here.
            Assert.Equal(new Guid("5d3c9e71-0b4a-4f62-9e18-7a2c4b6d8e01"), players[0].inputs.actions.FindAction("Player/ThrowCoconut").id);
            var rows = GameFlow.Controls(1);
            // The controls page for player 1 has six rows. Throw coconut is the last one, bound by
            // default to D-Pad Up.
            Assert.Equal(6, rows.Count);
            Assert.Equal(("Throw coconut", "D-Pad Up"), (rows[5].actionLabel.text, rows[5].bindingLabel.text));
        }
    }
}
