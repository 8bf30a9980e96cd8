using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Challenges;
using SelroFen.Gameplay;
using SelroFen.Host;
using SelroFen.Missions;
using SelroFen.Progression;
using SelroFen.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>NPC challenges and the domain arena.</summary>
    public sealed class ChallengesAndDomainTests
    {
        static void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.Frame(); }

        /// <summary>
        /// Asserting interactability first makes a disabled button fail the test, because
        /// UnityEvent.Invoke would fire the listeners anyway; the 12 frames let the click's effects
        /// reach the view before the caller asserts.
        /// </summary>
        static void Click(Button button)
        {
            Assert.True(button.IsInteractable(), button.name + " is not interactable");
            button.onClick.Invoke();
            Frames(12);
        }

        /// <summary>
        /// The key is held for exactly one frame so it reads as pressed once, then released, with
        /// ten frames for the reaction to show.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current[key].Press(); PlayerLoop.Frame();
            Keyboard.current[key].Release(); Frames(10);
        }

        /// <summary>
        /// Reads gems from the profile held by PlayerProgressionService for the player's owner, not
        /// from any view, and fails if that owner has no profile.
        /// </summary>
        static long Gems(PlayerShardController player)
        {
            Assert.True(PlayerProgressionService.Instance.TryGetProfile(player.Owner, out var profile));
            return profile.rewards.gems;
        }

        /// <summary>Logs in, hosts a local world and makes a new tamer's first choices.</summary>
        static PlayerShardController EnterWorld(TestGame game, string worldName, bool allowGuests = false)
        {
            game.LogIn();
            var player = game.HostNewWorld(worldName, allowGuests);
            game.FirstVisit();
            return player;
        }

        /// <summary>An NPC of the town scene standing beside the player, holding its inspector-assigned challenge.</summary>
        static ChallengeNpc PlaceNpc(string id, ChallengeDefinition challenge, Vector3 position)
        {
            // The object stays inactive while it is built, so the components' enable-time code
            // sees the position, npc id, challenge and scene already set.
            var go = new GameObject(id); go.SetActive(false);
            go.transform.position = position;
            // npcId is written through SerializedFields by its field name, the way the inspector
            // would set it.
            SerializedFields.Set(go.AddComponent<MissionNpcTarget>(), "npcId", id);
            var npc = go.AddComponent<ChallengeNpc>();
            npc.challenge = challenge;
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName("Area_Town"));
            go.SetActive(true);
            // Two frames run before returning so the enabled NPC has been updated before the
            // caller talks to it.
            Frames(2);
            return npc;
        }

        /// <summary>
        /// The three challenges run one after another against the same gem total, each NPC being
        /// hidden before the next is placed.
        /// </summary>
        [Fact]
        public void NpcChallengesArePlayedToTheEndAndRewardedOnce()
        {
            using TestGame game = TestGame.Start();
            // All expected strings below are Spanish, so the language is switched before any
            // window opens.
            SelroFen.Localization.LocalizationService.SetSpanish();
            var view = game.Boot.NpcChallenge;
            var player = EnterWorld(game, "Challenge World");
            // Every NPC is put 1.5 units to the right of the player, close enough for T to reach
            // it in this scene.
            Vector3 beside = player.transform.position + Vector3.right * 1.5f;
            // Running total of expected gems; each Play adds its challenge's reward and compares
            // it with the profile.
            long gems = Gems(player);

            // Talks to the NPC (T), starts the round from the invitation, plays it, and sees the reward.
            void Play(ChallengeDefinition challenge, Action<Func<bool>> play)
            {
                // The id comes from challengeId, so each challenge has its own NPC; the NPC is
                // deactivated at the end so the next T press reaches only the new one.
                var npc = PlaceNpc("npc_" + challenge.challengeId, challenge, beside);
                Press(Key.T);
                Assert.True(view.window.activeSelf);
                Assert.Equal("Estoy listo", view.actionLabel.text);
                Click(view.action);
                // A claim is seen as the result cover showing the success title; the play
                // callbacks poll it to stop early.
                Func<bool> claimed = () => view.cover.activeSelf && view.resultTitle.text == "RETO SUPERADO";
                play(claimed);
                Assert.True(claimed());
                // gems += challenge.gems updates the total and gives the expected value in one
                // step; e.g. a profile at 0 must hold 20 after the puzzle.
                Assert.Equal(gems += challenge.gems, Gems(player));
                // Closing and talking again: the receipt refuses a second reward, here and at the server.
                Click(view.action);
                // The first click on the result screen closes the window; talking again must show
                // the already-claimed title.
                Assert.False(view.window.activeSelf);
                Press(Key.T);
                Assert.Equal("UN VIEJO AMIGO", view.resultTitle.text);
                // Calling CompleteChallenge directly shows the refusal comes from the progression
                // service as well as the view.
                Assert.Equal(ChallengeStatus.AlreadyClaimed, PlayerProgressionService.Instance.CompleteChallenge(player.Owner, challenge));
                Assert.Equal(gems, Gems(player));
                Click(view.action);
                npc.gameObject.SetActive(false);
            }

            var puzzle = Resources.Load<PuzzleChallengeDefinition>("Challenges/PuzzleChallenge");
            // Two rounds and 20 gems are what the play callback and the gem total rely on; a
            // changed asset fails here first.
            Assert.Equal(("keeper-intruder", PuzzleKind.Intruder, 2, 20L), (puzzle.challengeId, puzzle.kind, puzzle.rounds, puzzle.gems));
            // Active tiles are grouped by sprite and the smallest group is taken; Single throws
            // unless it holds one tile, e.g. tiles A, A, A, B give B.
            Play(puzzle, claimed =>
            {
                // The odd portrait out on the board is the intruder.
                for (int round = 0; round < 2; round++)
                    Click(view.puzzleBoard.tiles.Where(t => t.gameObject.activeSelf).GroupBy(t => t.portrait.sprite).OrderBy(g => g.Count()).First().Single().button);
                // Sixty frames after the last pick let the result reach the cover before claimed
                // is checked.
                Frames(60);
            });

            var rps = Resources.Load<RpsChallengeDefinition>("Challenges/RpsChallenge");
            // One win needed in at most three rounds; losses are likely, so the callback below
            // retries.
            Assert.Equal(("keeper-signs", 1, 3), (rps.challengeId, rps.winsRequired, rps.maximumRounds));
            Play(rps, claimed =>
            {
                // Rock every time; a lost game is tried again from the result screen.
                for (int i = 0; i < 400 && !claimed(); i++)
                {
                    // Choice 0 every time; on a loss the cover offers Otra ronda and a new game
                    // starts, and the 400-pass bound makes a run that never wins fail at the
                    // claimed assert instead of hanging.
                    if (view.cover.activeSelf && view.actionLabel.text == "Otra ronda") Click(view.action);
                    else if (view.rpsBoard.choices[0].button.IsInteractable()) Click(view.rpsBoard.choices[0].button);
                    else Frames(10);
                }
            });

            var memory = Resources.Load<MemoryChallengeDefinition>("Challenges/MemoryChallenge");
            // Two pairs in four turns, hence exactly four active cards below.
            Assert.Equal(("keeper-memory", 2, 4), (memory.challengeId, memory.pairs, memory.turns));
            Play(memory, claimed =>
            {
                // Remembers every face seen and turns a known pair whenever it can.
                var seen = new Dictionary<int, Sprite>();
                var cards = view.cards.Where(c => c.gameObject.activeSelf).ToArray();
                Assert.Equal(4, cards.Length);
                // A card counts as face down while its back image is enabled.
                bool Down(int i) => cards[i].back.enabled;
                void Flip(int i)
                {
                    // Waits up to 120 frames for the card to become clickable, e.g. while a
                    // mismatch is still shown.
                    for (int f = 0; f < 120 && !cards[i].button.IsInteractable(); f++) PlayerLoop.Frame();
                    Click(cards[i].button); Frames(12);
                    for (int c = 0; c < cards.Length; c++) if (cards[c].portrait.enabled) seen[c] = cards[c].portrait.sprite;
                }
                // Each pass is one turn: a known face-down pair is flipped if there is one,
                // otherwise an unseen card and then its known partner or another unseen card.
                for (int turn = 0; turn < 4 && !claimed(); turn++)
                {
                    var pair = seen.Where(s => Down(s.Key)).GroupBy(s => s.Value).FirstOrDefault(g => g.Count() == 2);
                    if (pair != null) { Flip(pair.First().Key); Flip(pair.Last().Key); Frames(60); continue; }
                    // First throws if no unseen face-down card is left; with four cards and a pair
                    // found whenever known, one always remains.
                    int first = Enumerable.Range(0, 4).First(i => Down(i) && !seen.ContainsKey(i));
                    Flip(first);
                    // -1 when no face-down card is known to share the face just turned.
                    int partner = seen.Where(s => s.Key != first && s.Value == seen[first] && Down(s.Key)).Select(s => s.Key).DefaultIfEmpty(-1).First();
                    Flip(partner >= 0 ? partner : Enumerable.Range(0, 4).First(i => Down(i) && !seen.ContainsKey(i)));
                    // Sixty frames let a mismatch turn back or a match register before the next
                    // turn.
                    Frames(60);
                }
            });
        }

        [Fact]
        public void LeavingARunningChallengeAsksFirstThenCancelsTheRound()
        {
            using TestGame game = TestGame.Start();
            SelroFen.Localization.LocalizationService.SetSpanish();
            var view = game.Boot.NpcChallenge;
            var player = EnterWorld(game, "Challenge World");
            var memory = Resources.Load<MemoryChallengeDefinition>("Challenges/MemoryChallenge");
            PlaceNpc("npc_keeper", memory, player.transform.position + Vector3.right * 1.5f);
            Press(Key.T);
            Click(view.action);
            Click(view.cards[0].button);
            // The first card is face up, so the round is under way when Escape is pressed.
            Assert.False(view.cards[0].back.enabled);

            // Escape during the round only asks; "keep playing" goes back to the same round.
            Press(Key.Escape);
            // Escape did not leave: the cover asks, and its button offers to keep playing.
            Assert.Equal(("SALIR DEL RETO?", "Seguir jugando"), (view.resultTitle.text, view.actionLabel.text));
            Click(view.action);
            // Keep playing closes the question and card 0 is still face up, so the same round
            // resumes.
            Assert.False(view.cover.activeSelf);
            Assert.False(view.cards[0].back.enabled);
            // A second Escape leaves; the round is cancelled at the server, so talking again starts afresh.
            Press(Key.Escape);
            // The first Escape brings the question back; the second, pressed while it is shown,
            // leaves the challenge.
            Press(Key.Escape);
            Assert.False(view.window.activeSelf);
            // Closing the window returns input to the gameplay profile, so T and Escape act on the
            // world again.
            Assert.Equal(SelroFen.Inputs.GameInputProfile.Gameplay, SelroFen.Inputs.GameInputContext.Current);
            Press(Key.T);
            Assert.Equal("Estoy listo", view.actionLabel.text);
            Click(view.action);
            // All four cards face down means a new deal, not the cancelled round resumed.
            Assert.True(view.cards.Take(4).All(c => c.back.enabled));
        }

        /// <summary>
        /// Pure session logic with no game started; every move passes the time explicitly.
        /// </summary>
        [Fact]
        public void ChallengeSessionsRefuseStaleOrForeignMovesAndEndAtTheirLimits()
        {
            // Memory, 2 pairs in 2 turns: moves need the session's token and latest revision, and a card once.
            MemoryChallengeSession Deal() => new MemoryChallengeSession(new[] { 4, 7 }, 2, 2, 60, .6f, 0, new System.Random(3));
            // Random(3) makes each Deal identical, which the replay below relies on; by these
            // asserts 60 is the time limit and .6 the mismatch display time.
            var memory = Deal();
            ChallengeSnapshot m = memory.Snapshot(0);
            // 0 marks a face-down card; faces are the numbers passed in.
            Assert.Equal(new[] { 0, 0, 0, 0 }, m.Visible);
            // A foreign token, a future revision and a Choose action are each refused, while
            // memory only accepts Flip.
            Assert.False(memory.Flip(0, m.Revision, "other", 0));
            Assert.False(memory.Flip(0, m.Revision + 1, m.Token, 0));
            Assert.False(memory.Submit(ChallengeAction.Choose, 0, m.Revision, m.Token, 0));
            Assert.True(memory.Flip(0, m.Revision, m.Token, 0));
            // The same card twice is refused even with the current revision.
            Assert.False(memory.Flip(0, memory.Snapshot(0).Revision, m.Token, 0));
            Assert.True(memory.Flip(1, memory.Snapshot(0).Revision, m.Token, 0));
            // A mismatch stays shown for the mismatch time, refusing flips, then turns back over.
            m = memory.Snapshot(.1);
            Assert.NotEqual(m.Visible[0], m.Visible[1]);
            // Records the two faces now known; 0 stands for cards not yet seen.
            int[] board = { m.Visible[0], m.Visible[1], 0, 0 };
            Assert.Equal(ChallengeStatus.Revealing, m.Status);
            Assert.False(memory.Flip(2, m.Revision, m.Token, .1));
            // The mismatch was flipped at time 0, so at .7 its .6 display is over: play resumes,
            // one turn is used and both cards are down again.
            m = memory.Snapshot(.7);
            Assert.Equal((ChallengeStatus.Playing, 1), (m.Status, m.Turns));
            Assert.Equal(new[] { 0, 0, 0, 0 }, m.Visible);
            // A match on the last turn still loses with a pair left.
            Assert.True(memory.Flip(2, m.Revision, m.Token, 1));
            board[2] = memory.Snapshot(1).Visible[2];
            // Two faces on four cards: card 3 holds whichever face of cards 0 and 1 card 2 lacks,
            // e.g. board 4, 7, 7 gives card 3 the face 4.
            board[3] = board[2] == board[0] ? board[1] : board[0];
            // IndexOf finds card 0 or 1 with card 2's face, so this is a match, yet on the second
            // and last turn only one of two pairs is found.
            Assert.True(memory.Flip(Array.IndexOf(board, board[2]), memory.Snapshot(1).Revision, m.Token, 1));
            m = memory.Snapshot(1);
            Assert.Equal((ChallengeStatus.Lost, 1), (m.Status, m.Found));
            // The same deal played from memory is won; an unfinished one is lost when time runs out.
            memory = Deal();
            // The replay flips both cards of each face in turn, two matching turns on the same
            // deal.
            foreach (int face in board.Distinct())
                foreach (int card in Enumerable.Range(0, 4).Where(i => board[i] == face))
                    Assert.True(memory.Flip(card, memory.Snapshot(2).Revision, memory.Token, 2));
            Assert.Equal(ChallengeStatus.Won, memory.Snapshot(2).Status);
            // An untouched deal read at time 60 is already lost to the time limit.
            Assert.Equal(ChallengeStatus.Lost, Deal().Snapshot(60).Status);

            // Rock, paper, scissors: each sign beats one; a round is settled when its reveal ends.
            Assert.Equal(new[] { 0, -1, 1, 1, 0, -1, -1, 1, 0 },
                Enumerable.Range(0, 9).Select(i => RpsChallengeSession.Compare(i / 3, i % 3)).ToArray());
            // Compare(a, b) is 1 when a beats b, -1 when b wins and 0 for a draw, e.g. Compare(0,
            // 2) is 1 and Compare(2, 0) is -1. By the loop, this session needs one win, its second
            // round is the last and .6 is the reveal time.
            var rps = new RpsChallengeSession(1, 2, 60, .6, 0, new System.Random(5));
            ChallengeSnapshot r = rps.Snapshot(0);
            // -1 marks a sign not yet shown.
            Assert.Equal(new[] { -1, -1 }, r.Visible);
            // Sign 3 is out of range, and Flip is not an action this game takes.
            Assert.False(rps.Submit(ChallengeAction.Choose, 3, r.Revision, r.Token, 0));
            Assert.False(rps.Submit(ChallengeAction.Flip, 0, r.Revision, r.Token, 0));
            // Each round is played at time equal to its number, choosing sign 0; a second choice
            // during the reveal is refused.
            for (int round = 1; round <= 2 && r.Status == ChallengeStatus.Playing; round++)
            {
                double at = round;
                Assert.True(rps.Submit(ChallengeAction.Choose, 0, rps.Snapshot(at).Revision, r.Token, at));
                r = rps.Snapshot(at);
                int result = RpsChallengeSession.Compare(r.Visible[0], r.Visible[1]);
                Assert.Equal(ChallengeStatus.Revealing, r.Status);
                Assert.False(rps.Submit(ChallengeAction.Choose, 1, r.Revision, r.Token, at));
                r = rps.Snapshot(at + .6);
                // After the reveal a win ends Won and a loss Lost; a draw keeps playing unless
                // this was round 2, e.g. draw, then loss gives Playing then Lost.
                Assert.Equal(result > 0 ? ChallengeStatus.Won : result < 0 || round == 2 ? ChallengeStatus.Lost : ChallengeStatus.Playing, r.Status);
            }

            // Puzzles: the treasure's clue is its distance in steps, a probed cell is refused, the moves run out.
            var treasure = (TreasureChallengeSession)Puzzle(PuzzleKind.Treasure, 4).CreateSession(0, new System.Random(2));
            // Four moves on a board read as four wide, where c % 4 + c / 4 is the step count from
            // cell 0, e.g. cell 6 is 2 + 1 = 3 steps.
            ChallengeSnapshot t = treasure.Snapshot(0);
            Assert.True(treasure.Submit(ChallengeAction.Choose, 0, t.Revision, t.Token, 0));
            int clue = treasure.Snapshot(0).PuzzleTarget;
            // Probing cell 0 again is refused.
            Assert.False(treasure.Submit(ChallengeAction.Choose, 0, treasure.Snapshot(0).Revision, t.Token, 0));
            // Cells whose distance differs from the clue cannot hold the treasure; three of them
            // spend the three moves left, so the game must be lost.
            int[] far = Enumerable.Range(1, 15).Where(c => c % 4 + c / 4 != clue).Take(3).ToArray();
            foreach (int cell in far) Assert.True(treasure.Submit(ChallengeAction.Choose, cell, treasure.Snapshot(0).Revision, t.Token, 0));
            t = treasure.Snapshot(0);
            Assert.Equal(ChallengeStatus.Lost, t.Status);
            // When the game ends, cell 0 still shows the clue it gave.
            Assert.Equal(clue, t.Visible[0]);
            // Echo: the sequence is only studied, then entered; a wrong sign is a mistake and a new sequence.
            var echo = Puzzle(PuzzleKind.Echo, 16).CreateSession(0, new System.Random(4));
            // Echo opens in Revealing, and Choose is refused while the sequence is shown.
            ChallengeSnapshot e = echo.Snapshot(0);
            Assert.Equal(ChallengeStatus.Revealing, e.Status);
            Assert.False(echo.Submit(ChallengeAction.Choose, 0, e.Revision, e.Token, 0));
            int[] sequence = e.Visible;
            e = echo.Snapshot(5);
            // By time 5 the sequence is hidden and all zeros.
            Assert.Equal(new int[sequence.Length], e.Visible);
            // Picks the first offered sign that is not the sequence's first one, a sure mistake.
            int wrong = Array.FindIndex(e.PuzzleChoices, c => c != sequence[0]);
            Assert.True(echo.Submit(ChallengeAction.Choose, wrong, e.Revision, e.Token, 5));
            e = echo.Snapshot(5);
            // The mistake counts toward the opponent score and starts a new sequence in Revealing.
            Assert.Equal((1, 2, ChallengeStatus.Revealing), (e.OpponentScore, e.PuzzleFeedback, e.Status));
            // The new sequence is read at 5 and entered at 11, after its study time, reusing the
            // choice order from the earlier snapshot.
            foreach (int sign in echo.Snapshot(5).Visible)
                Assert.True(echo.Submit(ChallengeAction.Choose, Array.IndexOf(e.PuzzleChoices, sign), echo.Snapshot(11).Revision, e.Token, 11));
            Assert.Equal(1, echo.Snapshot(11).Found);
        }

        /// <summary>
        /// Builds an unsaved definition with four species loaded by id padded to three digits, e.g.
        /// Feralis_005.
        /// </summary>
        static PuzzleChallengeDefinition Puzzle(PuzzleKind kind, int moves)
        {
            var puzzle = ScriptableObject.CreateInstance<PuzzleChallengeDefinition>();
            puzzle.challengeId = "puzzle"; puzzle.kind = kind; puzzle.moves = moves;
            puzzle.species = new[] { 1, 2, 5, 9 }.Select(id => Resources.Load<FeralisDefinition>($"MonsterBases/Definitions/Feralis_{id:000}")).ToArray();
            return puzzle;
        }

        [Fact]
        public void ChallengeRewardIsGrantedWholeOnceAndKeptBackWhenTheSaveFails()
        {
            var profile = new PlayerProgressProfile { accountId = "tamer", username = "tamer" };
            var items = new[] { new SelroFen.Items.InventoryStack { itemId = "berry_snack", quantity = 2 } };
            // A reward id like market:x is refused as Invalid.
            Assert.Equal(ChallengeStatus.Invalid, ChallengeRewardTransaction.Apply(profile, "market:x", 5, items, _ => { }));
            // A save that throws leaves the profile as it was, with no gems, items or receipt, so
            // the same id can still be claimed.
            Assert.Equal(ChallengeStatus.SaveFailed, ChallengeRewardTransaction.Apply(profile, "npc-challenge:a", 5, items, _ => throw new System.IO.IOException()));
            Assert.Equal(0, profile.rewards.gems);
            Assert.Empty(profile.inventory.stacks);
            Assert.Empty(profile.inventory.receipts);
            Assert.Equal(ChallengeStatus.Claimed, ChallengeRewardTransaction.Apply(profile, "npc-challenge:a", 5, items, _ => { }));
            // The receipt written by the first claim refuses the second, and the gems stay at 5.
            Assert.Equal(ChallengeStatus.AlreadyClaimed, ChallengeRewardTransaction.Apply(profile, "npc-challenge:a", 5, items, _ => { }));
            Assert.Equal(5, profile.rewards.gems);
            Assert.Equal(2, profile.inventory.stacks.Single(s => s.itemId == "berry_snack").quantity);
        }

        /// <summary>The town's arena, 20 units north of the spawn, with its inspector-assigned rules and an audience.</summary>
        static DomainArena PlaceArena(DomainDefinition rules, out DomainAudience audience)
        {
            // Inactive while built, so the arena and audience are enabled with their points and
            // rules already set.
            var go = new GameObject("DomainArena"); go.SetActive(false);
            go.transform.position = new Vector3(0, 0, 16);
            var arena = go.AddComponent<DomainArena>();
            arena.rules = rules;
            // Points are children at local offsets, so world positions are the arena's (0, 0, 16)
            // plus the offset, e.g. the exit ends at (0, 0, 3).
            Transform Point(string name, float x, float z) { var t = new GameObject(name).transform; t.SetParent(go.transform, false); t.localPosition = new Vector3(x, 0, z); return t; }
            arena.entrance = Point("Entrance", 0, -11); arena.exit = Point("Exit", 0, -13);
            arena.defender = Point("Defender", -4, 0); arena.challenger = Point("Challenger", 4, 0);
            arena.animalA = Point("AnimalA", -2, 0); arena.animalB = Point("AnimalB", 2, 0);
            audience = new GameObject("Audience").AddComponent<DomainAudience>();
            audience.transform.SetParent(go.transform, false);
            audience.arena = arena;
            // Four seats, each reached by a two-point route.
            audience.places = Enumerable.Range(0, 4).Select(i => new DomainAudience.Place { label = "seat" + i, route = new[] { new Vector3(-12, 0, i - 12), new Vector3(-11, 0, i - 12) } }).ToArray();
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName("Area_Town"));
            go.SetActive(true);
            return arena;
        }

        /// <summary>
        /// The shipped asset; tests that change rules work on a copy.
        /// </summary>
        static DomainDefinition ArenaRules() => Resources.Load<DomainDefinition>("Domains/TownDomain");

        [Fact]
        public void DomainArenaIsHeldFoughtRewardedAndLeft()
        {
            using TestGame game = TestGame.Start();
            SelroFen.Localization.LocalizationService.SetSpanish();
            var view = game.Boot.DomainArena;
            var player = EnterWorld(game, "Arena World", allowGuests: true);
            var arena = PlaceArena(ArenaRules(), out var audience);
            // Thirty frames let the player's presence bring up the entry prompt; the audience is
            // hidden while the arena is vacant.
            Frames(30);
            Assert.True(view.entryPrompt.activeSelf);
            Assert.Equal("Zona de dominio", view.entryPrompt.GetComponentInChildren<TMPro.TMP_Text>().text);
            Assert.Equal(0, audience.VisibleCount);

            Press(Key.E);
            Assert.True(view.panel.activeSelf);
            Assert.Equal("Ocupar dominio", view.actionLabel.text);
            // Hovering the third reward card previews that reward at its multiplier.
            var card = view.rewardCards[2].GetComponent<DomainRewardCard>();
            // The card's pointer handlers are called with null event data, so they must not read
            // it.
            card.OnPointerEnter(null);
            Frames(1);
            Assert.Equal("Gemas x30", view.hint.text);
            card.OnPointerExit(null);
            Click(view.action);
            // Occupying makes the player defender and moves them onto the defender point.
            Assert.Equal(DomainRole.Defender, player.ClientDomain.Role);
            Assert.Equal(arena.defender.position, player.transform.position);
            // 120 frames let the audience reach their seats.
            Frames(120);
            Assert.Equal("Abandonar dominio", view.actionLabel.text);
            Assert.True(audience.SettledCount > 0);

            // Another tamer walking onto the reserved floor is put back at the exit.
            var rival = game.JoinSecondPlayer();
            // The rival is put one unit from the combat centre, inside the reserved floor.
            rival.Controller.transform.position = arena.CombatCenter + Vector3.right;
            Frames(20);
            Assert.Equal(arena.exit.position, rival.Controller.transform.position);
            Assert.Equal("Pista reservada. Espera tu turno en la entrada.", rival.Controller.DomainNotice);

            // The fight: the skill is used whenever it is ready; the win and the held time pay the reward.
            long gems = Gems(player);
            // The skill is pressed whenever ready, and polling stops at the first reward or once
            // the player is no longer defender; the next assert tells these apart and prints the
            // arena state on failure.
            Assert.True(TestGame.Wait(() =>
            {
                if (view.skill.IsInteractable()) view.skill.onClick.Invoke();
                return player.ClientDomain.RewardStep == 1 || player.ClientDomain.Role != DomainRole.Defender;
            }, 60), "the arena was not held to a reward");
            Assert.True(player.ClientDomain.RewardStep == 1, $"{player.ClientDomain.Phase} {player.ClientDomain.Role} wins {player.ClientDomain.Wins} health {player.ClientDomain.DefenderHealth}/{player.ClientDomain.DefenderMax} rival {player.ClientDomain.OpponentHealth}/{player.ClientDomain.OpponentMax}");
            Assert.Equal(DomainRole.Defender, player.ClientDomain.Role);
            Assert.Equal(1, player.ClientDomain.Wins);
            // The first reward of the shipped rules pays 10 gems at step 0.
            Assert.Equal(gems + 10, Gems(player));

            // Leaving asks for a confirmation first; then the tamer stands at the exit and the crowd walks out.
            Click(view.action);
            // The first click only asks; the player is still defender.
            Assert.Equal("Confirmar salida", view.actionLabel.text);
            Assert.Equal(DomainRole.Defender, player.ClientDomain.Role);
            Click(view.action);
            Assert.Equal(DomainPhase.Vacant, player.ClientDomain.Phase);
            Assert.Equal(arena.exit.position, player.transform.position);
            Assert.Equal("Ocupar dominio", view.actionLabel.text);
            // 240 frames for the crowd to walk out of sight.
            Frames(240);
            Assert.Equal(0, audience.VisibleCount);
        }

        [Fact]
        public void DomainQueueSendsTheNextTamerAndHandsTheArenaOverWhenTheHolderLeaves()
        {
            using TestGame game = TestGame.Start();
            SelroFen.Localization.LocalizationService.SetSpanish();
            var view = game.Boot.DomainArena;
            var player = EnterWorld(game, "Queue World", allowGuests: true);
            var arena = PlaceArena(ArenaRules(), out _);
            var rival = game.JoinSecondPlayer();
            Frames(30);
            Press(Key.E);
            Click(view.action);
            Assert.Equal(DomainRole.Defender, player.ClientDomain.Role);

            // The second tamer joins while the arena is held: queued, and the holder sees the queue.
            using (rival.Client.Act()) rival.Controller.RequestDomain(arena.rules.id, false);
            // The request is made inside rival.Client.Act(), so it reaches the server as the
            // rival's; 15 frames let the queue update on both clients.
            Frames(15);
            Assert.Equal((DomainRole.Queued, 1), (rival.Controller.ClientDomain.Role, rival.Controller.ClientDomain.QueuePosition));
            Assert.Equal(rival.Controller.DomainName, Assert.Single(player.ClientDomain.Queue));
            // The next round is against the queued tamer, not a generated rival.
            Assert.True(TestGame.Wait(() => player.ClientDomain.Phase == DomainPhase.Countdown, 40));
            // The next countdown pairs the holder with the queued rival, so no generated opponent
            // is spawned.
            Assert.Equal(DomainRole.Challenger, rival.Controller.ClientDomain.Role);
            Assert.False(player.ClientDomain.HasNpc);
            Assert.Equal(arena.challenger.position, rival.Controller.transform.position);
            // The holder leaving mid-round hands the arena to the challenger.
            Click(view.action);
            // First click asks, the 40 frames pass mid-round, the second click confirms leaving.
            Frames(40);
            Click(view.action);
            Assert.Equal(DomainRole.Defender, rival.Controller.ClientDomain.Role);
            Assert.Equal(rival.Controller.DomainName, player.ClientDomain.Defender);
            Assert.Equal(arena.exit.position, player.transform.position);
        }

        [Fact]
        public void DomainRewardsCycleWithAMultiplierAndPayOncePerRunAndStep()
        {
            // A copy of the town's rules with a second reward; the shipped asset stays as it is.
            var rules = UnityEngine.Object.Instantiate(ArenaRules());
            // The copy lets rewards be replaced without changing the asset that other tests load.
            rules.rewards = new[] { rules.rewards[0], new DomainReward { spanishName = "Bayas", englishName = "Berries", items = new[] { new RewardItem {
                item = Resources.Load<SelroFen.Items.WorldItemCatalog>(SelroFen.Items.WorldItemCatalog.ResourcePath).definitions.First(i => i.itemId == "berry_snack"), quantity = 3 } } } };
            // Multipliers by step 0 to 4 rise by one every two steps.
            Assert.Equal(new long[] { 1, 1, 2, 2, 3 }, Enumerable.Range(0, 5).Select(rules.Multiplier).ToArray());
            // Two rewards cycle, so step 2 wraps to reward 0.
            Assert.Same(rules.rewards[0], rules.Reward(2));
            var profile = new PlayerProgressProfile { accountId = "tamer", username = "tamer" };
            // A run id is a Guid in N form; a string like not-a-run is Invalid.
            string run = Guid.NewGuid().ToString("N");
            RewardStatus Grant(string id, int step) => DomainRewardTransaction.Apply(profile, rules, id, step, _ => { });
            Assert.Equal(RewardStatus.Invalid, Grant("not-a-run", 0));
            Assert.Equal(RewardStatus.Claimed, Grant(run, 0));
            // A run pays each step once; step 3 of the same run and step 0 of a new run still pay.
            Assert.Equal(RewardStatus.AlreadyClaimed, Grant(run, 0));
            Assert.Equal(RewardStatus.Claimed, Grant(run, 3));
            Assert.Equal(RewardStatus.Claimed, Grant(Guid.NewGuid().ToString("N"), 0));
            // Trace: step 0 twice pays 10 gems each at multiplier 1; step 3 takes the berries at
            // multiplier 2, so 3 × 2 = 6 berries.
            Assert.Equal(20, profile.rewards.gems);
            Assert.Equal(6, profile.inventory.stacks.Single(s => s.itemId == "berry_snack").quantity);
        }
    }
}
