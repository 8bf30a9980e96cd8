/*
 * Runs two connected players through duels, friends, parties and chat in one hosted world, and
 * checks the host's views against what the server and the rival's client report. Start builds a
 * Together fixture that owns the TestGame for one test and disposes it at the end. Results travel
 * through the frame loop, so every action is followed by Frames or Until before it is asserted.
 * Controller calls made for the rival sit inside a Client.Act scope. The later tests call
 * SocialStore, SocialParties and PartyExperiencePolicy directly, with no world at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Gameplay;
using SelroFen.Progression;
using SelroFen.Social;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>
    /// Two players in one hosted world: the host plays through its views, the second player
    /// (the stand-in's second client, which has no views of its own) acts through its client and
    /// through the server calls its own views would make.
    /// </summary>
    public sealed class PlayersTogetherTests
    {
        /// <summary>
        /// Per-test fixture: it holds the game and the rival's handle, and gives short paths to the
        /// host controller, the HUD and the boot objects; disposing it tears down the game.
        /// </summary>
        sealed class Together : IDisposable
        {
            public TestGame Game;
            /// <summary>
            /// Handle for the second player: Controller is its PlayerShardController, and Client is
            /// used for Act scopes, raw broadcasts and disconnecting.
            /// </summary>
            public TestGame.SecondPlayer Rival;
            /// <summary>
            /// Read from the static LocalInstance on every access rather than stored, so it always
            /// names the host's current local controller.
            /// </summary>
            public PlayerShardController Host => PlayerShardController.LocalInstance;
            public Transform Hud => Game.Boot.GameplayHud.transform;
            public SelroFen.Host.BootObjects Boot => Game.Boot;

            public void Dispose()
            {
                // Game may still be null if it was never assigned, and then disposal does nothing.
                Game?.Dispose();
            }
        }

        /// <summary>
        /// The world is started and first visited before the second player joins. The 30 frames
        /// afterwards let the join settle before any test acts on either player.
        /// </summary>
        static Together Start()
        {
            var together = new Together();
            together.Game = TestGame.StartInLocalWorld(true);
            together.Game.FirstVisit();
            together.Rival = together.Game.JoinSecondPlayer();
            Frames(30);
            return together;
        }

        /// <summary>
        /// The predicate is never true, so RunUntil only stops at its limit; this always runs
        /// exactly count frames.
        /// </summary>
        static void Frames(int count) => PlayerLoop.RunUntil(() => false, count);
        /// <summary>
        /// Returns whether done became true within the frame budget, 600 by default. Tests assert
        /// on the result, so a timeout fails the test instead of continuing silently.
        /// </summary>
        static bool Until(Func<bool> done, int frames = 600) => PlayerLoop.RunUntil(done, frames);

        /// <summary>
        /// Warp teleports the agent without pathing, so distance rules see the new position once a
        /// few frames have run.
        /// </summary>
        static void Move(PlayerShardController player, Vector3 position) => player.GetComponent<NavMeshAgent>().Warp(position);

        // ---------- Duel another player ----------

        [Fact]
        public void DuelFromInvitationThroughFightToResult()
        {
            using Together t = Start();
            PlayerInteractionView view = t.Boot.PlayerInteraction;
            PlayerShardController rival = t.Rival.Controller;
            // The companion's saved health is captured before the duel so the final check can
            // prove the duel left it unchanged.
            PlayerProgressionService.Instance.TryGetProfile(t.Host.Owner, out PlayerProgressProfile profile);
            int savedHealth = profile.monbuds[0].currentHealth;

            // The rival challenges the host by the host's network object id; the host's view
            // should answer by opening the invitation modal.
            using (t.Rival.Client.Act()) rival.RequestDuel(t.Host.NetworkObject.ObjectId);
            Assert.True(Until(() => view.modal.activeSelf));
            Assert.Equal("UN NUEVO RETO", view.modalTitle.text);
            Assert.StartsWith("Rival te reta", view.modalBody.text);
            Assert.Equal(PlayerDuelPhase.Outgoing, rival.ClientDuel.Phase);

            // Accepting from the modal swaps it for the battle panel, which first shows a
            // countdown title.
            view.accept.onClick.Invoke();
            Assert.True(Until(() => view.battle.activeSelf));
            Assert.StartsWith("PREPARADOS EN", view.battleTitle.text);
            Assert.False(view.modal.activeSelf);
            // Both conditions are awaited because the skill button only becomes usable once the
            // countdown ends and the phase reaches Fighting.
            Assert.True(Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Fighting && view.skill.interactable));
            Assert.Equal("DUELO CON Rival", view.battleTitle.text);

            view.skill.onClick.Invoke();
            // A used skill shows as a positive cooldown; the test then waits for it to drop to
            // zero before trying the keyboard path.
            Assert.True(Until(() => t.Host.ClientDuel.SkillCooldown > 0, 300));
            // The skill key works too once the cooldown has run out.
            Assert.True(Until(() => t.Host.ClientDuel.SkillCooldown <= 0, 300));
            // Digit1 is held for exactly one frame so the input system sees a single press and
            // release.
            UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Digit1].Press();
            PlayerLoop.Frame();
            UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Digit1].Release();
            Assert.True(Until(() => t.Host.ClientDuel.SkillCooldown > 0, 300));
            // A fight is allowed up to 3600 frames to reach a result, far more than the invitation
            // waits.
            Assert.True(Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Result, 60 * 60));

            PlayerDuelResult mine = t.Host.ClientDuel.Result, theirs = rival.ClientDuel.Result;
            Assert.Contains(mine, new[] { PlayerDuelResult.Won, PlayerDuelResult.Lost });
            // Each side sees the opposite outcome: if the host Won, the rival must see Lost, and
            // the reverse.
            Assert.Equal(mine == PlayerDuelResult.Won ? PlayerDuelResult.Lost : PlayerDuelResult.Won, theirs);
            // Ten frames let the view replace the battle panel with the result modal, whose title
            // depends on the host's outcome.
            Frames(10);
            Assert.True(view.modal.activeSelf);
            Assert.False(view.battle.activeSelf);
            Assert.Equal(mine == PlayerDuelResult.Won ? "VICTORIA" : "BUEN COMBATE", view.modalTitle.text);
            // A friendly duel never touches the companion's saved health.
            Assert.Equal(savedHealth, profile.monbuds[0].currentHealth);
            // Accepting on the result modal closes it, leaving neither panel open.
            view.accept.onClick.Invoke();
            Frames(10);
            Assert.False(view.modal.activeSelf);
        }

        [Fact]
        public void DuelInvitationsAreAnsweredDeclinedCancelledOrExpire()
        {
            using Together t = Start();
            PlayerInteractionView view = t.Boot.PlayerInteraction;
            PlayerShardController rival = t.Rival.Controller;
            // Local helper: the rival sends a fresh challenge, then frames run until the host
            // shows it as Incoming, so each case below starts from a live invitation.
            void RivalInvites() { using (t.Rival.Client.Act()) rival.RequestDuel(t.Host.NetworkObject.ObjectId); Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Incoming); }

            // The host clicks the rival and challenges from the target card.
            Move(rival, rival.transform.position + new Vector3(3, 0, 0));
            // Thirty frames after the warp let the HUD list the rival by name before the click is
            // attempted.
            Frames(30);
            Assert.Contains("Rival", t.Hud.GetComponentsInChildren<TMP_Text>().Select(x => x.text));
            // The click targets the centre of the rival avatar's visual bounds, projected to
            // screen space by the main camera, and the button is held for one frame.
            Assert.True(rival.GetComponent<SelroFen.Visuals.TamerAvatarView>().TryGetVisualBounds(out Bounds bounds));
            Vector3 screen = Camera.main.WorldToScreenPoint(bounds.center);
            UnityEngine.InputSystem.Mouse.current.position.Set(new Vector2(screen.x, screen.y));
            UnityEngine.InputSystem.Mouse.current.leftButton.Press();
            PlayerLoop.Frame();
            UnityEngine.InputSystem.Mouse.current.leftButton.Release();
            Frames(10);
            // Clicking a player opens the target card with their name and an enabled challenge
            // button.
            Assert.True(view.target.activeSelf);
            Assert.Equal("Rival", view.playerName.text);
            Assert.True(view.challenge.interactable);
            view.challenge.onClick.Invoke();
            // Now the host is the inviter: the rival sees Incoming with the host's name, and the
            // host sees Outgoing.
            Assert.True(Until(() => rival.ClientDuel.Phase == PlayerDuelPhase.Incoming));
            Assert.Equal(PlayerDuelPhase.Outgoing, t.Host.ClientDuel.Phase);
            Assert.Equal("Tamer", rival.ClientDuel.OpponentName);
            // Only the invited player, with the invitation's id, settles it.
            using (t.Rival.Client.Act()) rival.AnswerDuel("not-the-id", true);
            // The host is the inviter, so its own answer changes nothing; neither does the rival's
            // answer with a wrong id, as the check after 20 frames shows.
            t.Host.AnswerDuel(t.Host.ClientDuel.InvitationId, true);
            Frames(20);
            Assert.Equal(PlayerDuelPhase.Incoming, rival.ClientDuel.Phase);
            // Declining with the real invitation id sets Declined on both players at once.
            using (t.Rival.Client.Act()) rival.AnswerDuel(rival.ClientDuel.InvitationId, false);
            Assert.Equal(PlayerDuelResult.Declined, t.Host.ClientDuel.Result);
            Assert.Equal(PlayerDuelResult.Declined, rival.ClientDuel.Result);

            // Declining from the modal.
            Frames(10);
            // The ten frames before this let the previous result settle, so the new invitation
            // starts from a clean state.
            RivalInvites();
            Frames(10);
            // With an incoming invitation open, the modal's decline button carries this label, and
            // pressing it declines for both sides.
            Assert.Equal("Ahora no", view.declineLabel.text);
            view.decline.onClick.Invoke();
            Assert.Equal(PlayerDuelResult.Declined, rival.ClientDuel.Result);
            Assert.Equal(PlayerDuelResult.Declined, t.Host.ClientDuel.Result);

            // The inviter withdraws.
            RivalInvites();
            // The inviter cancelling ends the invitation as Cancelled on the host's side.
            using (t.Rival.Client.Act()) rival.CancelDuel();
            Assert.Equal(PlayerDuelResult.Cancelled, t.Host.ClientDuel.Result);

            // Nobody answers for 15 seconds.
            RivalInvites();
            // 16 × 60 = 960 frames leaves one extra second beyond the 15 s expiry, counting 60
            // frames per second.
            Assert.True(Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Result, 16 * 60));
            Assert.Equal(PlayerDuelResult.Expired, t.Host.ClientDuel.Result);
            Assert.Equal(PlayerDuelResult.Expired, rival.ClientDuel.Result);
            Frames(10);
            // The expired result also reaches the modal body text.
            Assert.Equal("El reto expiro sin respuesta.", view.modalBody.text);
        }

        [Fact]
        public void DuelNeedsReachAndSurrenderGivesTheWin()
        {
            using Together t = Start();
            PlayerInteractionView view = t.Boot.PlayerInteraction;
            PlayerShardController rival = t.Rival.Controller;
            // Later warps are taken from the spawn point so the distances are exact: 25 units
            // away, then 3.
            Vector3 start = rival.transform.position;

            // Beyond 20 units, or the player's own object, no invitation is made.
            Move(rival, start + new Vector3(25, 0, 0));
            Frames(10);
            // Both requests must be refused: the host stands 25 units away, past the 20-unit
            // reach, and the second request targets the rival's own object.
            using (t.Rival.Client.Act()) rival.RequestDuel(t.Host.NetworkObject.ObjectId);
            using (t.Rival.Client.Act()) rival.RequestDuel(rival.NetworkObject.ObjectId);
            Frames(20);
            // Twenty frames later neither player has left Idle, so no invitation was created.
            Assert.Equal(PlayerDuelPhase.Idle, t.Host.ClientDuel.Phase);
            Assert.Equal(PlayerDuelPhase.Idle, rival.ClientDuel.Phase);

            // Accepted, then the host surrenders: the rival wins.
            Move(rival, start + new Vector3(3, 0, 0));
            Frames(10);
            using (t.Rival.Client.Act()) rival.RequestDuel(t.Host.NetworkObject.ObjectId);
            Assert.True(Until(() => view.modal.activeSelf));
            view.accept.onClick.Invoke();
            Assert.True(Until(() => view.battle.activeSelf));
            // Waiting for PublicInfo.Duelling shows that the duel is also visible as public player
            // state before the surrender.
            Assert.True(Until(() => t.Host.PublicInfo.Duelling, 120));
            // Surrendering settles the duel at once: the host gets Lost and the rival gets Won,
            // and the public Duelling flag then clears.
            view.surrender.onClick.Invoke();
            Assert.Equal(PlayerDuelResult.Lost, t.Host.ClientDuel.Result);
            Assert.Equal(PlayerDuelResult.Won, rival.ClientDuel.Result);
            Assert.True(Until(() => !t.Host.PublicInfo.Duelling, 120));

            // The rival leaving the world cancels a pending duel.
            using (t.Rival.Client.Act()) rival.RequestDuel(t.Host.NetworkObject.ObjectId);
            Assert.True(Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Incoming));
            // Dropping the rival's connection while an invitation is pending must turn it into
            // Cancelled within 60 frames.
            t.Rival.Client.StopConnection();
            Assert.True(Until(() => t.Host.ClientDuel.Phase == PlayerDuelPhase.Result, 60));
            Assert.Equal(PlayerDuelResult.Cancelled, t.Host.ClientDuel.Result);
        }

        // ---------- Friends and party ----------

        [Fact]
        public void FriendsAndPartyThroughTheSocialView()
        {
            using Together t = Start();
            SocialView social = t.Boot.Social;
            SocialInvitationToast toast = t.Boot.SocialToast;
            TMP_InputField chat = t.Boot.ChatInput;
            PlayerProgressionService server = PlayerProgressionService.Instance;
            // The rival is addressed by its owning connection in the server calls below, because
            // it has no social view of its own.
            var rival = t.Rival.Controller.Owner;
            // A Read request with target 0 returns the rival's own state, from which its friend
            // code is taken.
            int rivalCode = server.SocialRequest(rival, SocialAction.Read, 0).SelfCode;

            social.entry.onClick.Invoke();
            // Opening the window loads the host's social state; the code is shown padded to five
            // digits, so 42 would read "00042".
            Assert.True(Until(() => social.State.SelfCode > 0, 60));
            int hostCode = social.State.SelfCode;
            Assert.Equal("Tu ID: " + hostCode.ToString("D5"), social.identity.text);
            // A search needs five digits; a found player is shown with the actions for them.
            Frames(30);
            // "123" has only three digits, so the search is refused with a notice and no request.
            social.codeInput.text = "123";
            social.find.onClick.Invoke();
            Assert.Equal("Escribe un ID de 5 digitos.", social.notice.text);
            // The real code is submitted through the field's onSubmit, the same path as pressing
            // Enter, instead of the find button.
            social.codeInput.text = rivalCode.ToString();
            social.codeInput.onSubmit.Invoke(social.codeInput.text);
            Assert.True(Until(() => social.detailName.text == "Rival", 60));
            Assert.Equal("Agregar amigo", Label(social.actions[0]));
            social.close.onClick.Invoke();

            // The rival's friend request reaches the host as a toast that opens the invitations.
            Assert.Equal(SocialStatus.Done, server.SocialRequest(rival, SocialAction.AddFriend, hostCode).Status);
            // The server-side friend request from the rival reaches the host as a toast naming the
            // rival.
            Assert.True(Until(() => toast.panel.gameObject.activeSelf));
            Assert.Equal("SOLICITUD DE AMISTAD", toast.title.text);
            Assert.Equal("Rival", toast.body.text);
            toast.openButton.onClick.Invoke();
            Assert.True(social.window.activeSelf);
            Frames(30);
            // Rows show the name, two spaces, then the code without padding.
            Assert.Equal("Rival  #" + rivalCode, social.rows[0].name.text);
            social.rows[0].button.onClick.Invoke();
            Assert.Equal("Aceptar amistad", Label(social.actions[0]));
            social.actions[0].onClick.Invoke();
            // Friends can be null before the first refresh, so a missing array counts as zero
            // friends.
            Assert.True(Until(() => (social.State.Friends?.Length ?? 0) == 1, 60));
            Assert.Equal(rivalCode, social.State.Friends[0].Code);

            // The host invites the friend to a party; the rival accepts.
            Frames(30);
            // Actions are found by visible label, because which buttons show and in what order
            // depends on the selected player's relation.
            Button invite = social.actions.First(a => a.gameObject.activeSelf && Label(a) == "Invitar a party");
            Assert.True(invite.interactable);
            invite.onClick.Invoke();
            // Inviting without a party makes the host its leader right away, before the rival
            // answers.
            Assert.Equal(hostCode, social.State.LeaderCode);

            // A private message to the friend, and the reply.
            social.actions.First(a => a.gameObject.activeSelf && Label(a) == "Mensaje privado").onClick.Invoke();
            // Choosing a private message closes the window and points the chat input at that
            // friend.
            Assert.False(social.window.activeSelf);
            chat.text = "psst";
            chat.onSubmit.Invoke(chat.text);
            // The rival's reply goes straight through the server; both lines then appear in order
            // with the host shown as "Tu".
            Assert.Equal(SocialStatus.Done, server.SendSocialChat(rival, hostCode, false, "hey"));
            Frames(5);
            Assert.Equal(new[] { "Tu > Rival: psst", "Rival > Tu: hey" }, ChatLines(t));

            Assert.Equal(SocialStatus.Done, server.SocialRequest(rival, SocialAction.AcceptParty, hostCode).Status);
            social.entry.onClick.Invoke();
            // Up to 400 frames allow the window's periodic refresh to pick up the rival joining.
            Assert.True(Until(() => (social.State.Members?.Length ?? 0) == 2, 400));
            Assert.True(social.partyChat.interactable);

            // Shared experience: a near member splits it and hears of it; a far one does not count.
            server.TryGetProfile(t.Host.Owner, out PlayerProgressProfile hostProfile);
            server.TryGetProfile(rival, out PlayerProgressProfile rivalProfile);
            long before = rivalProfile.monbuds[0].lifetimeExperience;
            // The rival's kill is worth 100; with two near members each gets 60, matching the
            // Share table below, and the call returns that share.
            Assert.Equal(60, server.AwardEnemyExperience(t.Rival.Controller, t.Host.Shard, t.Host.transform.position, 100, 1, 1, out _, out _));
            Assert.Equal(before + 60, rivalProfile.monbuds[0].lifetimeExperience);
            Frames(2);
            // The host hears of its companion's share through a chat line that may be hidden on
            // the current tab, hence hidden: true.
            Assert.Contains(SelroFen.Localization.LocalizationService.Get("battle.experience", hostProfile.monbuds[0].nickname, 60L), ChatLines(t, hidden: true));
            // At 70 units the rival is past the 60-unit radius, so the host's kill then keeps the
            // full 100 and the rival's experience stays at before + 60.
            Move(t.Rival.Controller, t.Host.transform.position + new Vector3(70, 0, 0));
            Frames(5);
            Assert.Equal(100, server.AwardEnemyExperience(t.Host, t.Host.Shard, t.Host.transform.position, 100, 1, 1, out _, out _));
            Assert.Equal(before + 60, rivalProfile.monbuds[0].lifetimeExperience);

            // Party chat: the host's own line comes back from the server, and the rival's arrives.
            Frames(60);
            // Party chat sends the host's line to the server and shows it once it returns,
            // followed by the rival's line sent with target 0 as a party message.
            social.partyChat.onClick.Invoke();
            Assert.False(social.window.activeSelf);
            chat.text = "hello party";
            chat.onSubmit.Invoke(chat.text);
            Assert.Equal(SocialStatus.Done, server.SendSocialChat(rival, 0, true, "hi from rival"));
            Frames(5);
            Assert.Equal(new[] { "Tu > Party: hello party", "Rival > Party: hi from rival" }, ChatLines(t));
        }

        [Fact]
        public void PartyInvitationIsDeclinedOrAcceptedAndLeftWithConfirmation()
        {
            using Together t = Start();
            SocialView social = t.Boot.Social;
            SocialInvitationToast toast = t.Boot.SocialToast;
            PlayerProgressionService server = PlayerProgressionService.Instance;
            var rival = t.Rival.Controller.Owner;
            // The social state loads without opening the window, so the host's code can be read
            // straight away.
            Assert.True(Until(() => social.State.SelfCode > 0));
            int hostCode = social.State.SelfCode;
            int rivalCode = server.SocialRequest(rival, SocialAction.Read, 0).SelfCode;

            Assert.Equal(SocialStatus.Done, server.SocialRequest(rival, SocialAction.InviteParty, hostCode).Status);
            Assert.True(Until(() => toast.panel.gameObject.activeSelf));
            Assert.Equal("INVITACION DE PARTY", toast.title.text);
            toast.openButton.onClick.Invoke();
            Frames(30);
            social.rows[0].button.onClick.Invoke();
            // The second line of the detail text states the relation to the selected player.
            Assert.Equal("Te invita a su party", social.detailInfo.text.Split('\n')[1]);
            Frames(2);
            Assert.True(social.invitationTime.gameObject.activeSelf);
            // A fresh invitation's timer slider reads between 0.9 and 1.
            Assert.InRange(social.invitationTime.value, .9f, 1f);
            Assert.Equal(new[] { "Aceptar party", "Rechazar" }, social.actions.Where(a => a.gameObject.activeSelf).Select(Label));
            // The second visible action is the decline button; using it leaves no pending
            // requests.
            social.actions[1].onClick.Invoke();
            Assert.Empty(social.State.Requests);

            Frames(30);
            Assert.Equal(SocialStatus.Done, server.SocialRequest(rival, SocialAction.InviteParty, hostCode).Status);
            Assert.True(Until(() => social.State.Requests.Length == 1));
            Frames(30);
            social.rows[0].button.onClick.Invoke();
            // Accepting from the first action joins the rival's party: the rival leads, there are
            // two members, and the party button turns into leave.
            social.actions[0].onClick.Invoke();
            Assert.Equal(rivalCode, social.State.LeaderCode);
            Assert.Equal(2, social.State.Members.Length);
            Assert.Equal("Salir de party", social.partyLabel.text);

            // Leaving asks for a second press.
            Frames(30);
            // The first press only shows a confirmation notice and leaves the party unchanged; the
            // second press leaves, and LeaderCode 0 means no party.
            social.partyAction.onClick.Invoke();
            Assert.Equal("Pulsa de nuevo para confirmar.", social.notice.text);
            Assert.Equal(rivalCode, social.State.LeaderCode);
            social.partyAction.onClick.Invoke();
            Assert.Equal(0, social.State.LeaderCode);
            Assert.Equal("Crear party", social.partyLabel.text);
        }

        [Fact]
        public void FriendLinksAreAskedAcceptedAndKept()
        {
            // A fresh data path means the store starts with no accounts and no links.
            string root = TestGame.NewDataPath();
            var store = new SocialStore(root);
            // Ensure gives each account one code and returns the same code when called again for
            // the same account.
            int a = store.Ensure("acc-a", "Ann").code, b = store.Ensure("acc-b", "Ben").code, c = store.Ensure("acc-c", "Cy").code;
            Assert.Equal(a, store.Ensure("acc-a", "Ann").code);
            Assert.Equal(3, new[] { a, b, c }.Distinct().Count());

            // Only three codes are in use, so one of the four candidates 10000–10003 is always
            // free, and adding it gives NotFound.
            Assert.Equal(SocialStatus.NotFound, store.Apply(a, Enumerable.Range(10000, 4).First(x => x != a && x != b && x != c), SocialAction.AddFriend));
            Assert.Equal(SocialStatus.Done, store.Apply(a, b, SocialAction.AddFriend));
            // While a's request to b is pending, a second request from b answers Pending and does
            // not create a link by itself.
            Assert.Equal(SocialStatus.Pending, store.Apply(b, a, SocialAction.AddFriend));
            // Only the receiver may accept, and nothing can be removed before the two are friends;
            // both cases are Invalid.
            Assert.Equal(SocialStatus.Invalid, store.Apply(a, b, SocialAction.AcceptFriend));
            Assert.Equal(SocialStatus.Invalid, store.Apply(a, b, SocialAction.RemoveFriend));
            Assert.Equal(SocialStatus.Done, store.Apply(b, a, SocialAction.AcceptFriend));
            Assert.True(store.Friends(a, b));
            // Asking again once already friends reports Ready.
            Assert.Equal(SocialStatus.Ready, store.Apply(a, b, SocialAction.AddFriend));
            // Either side of a pending request may withdraw it.
            Assert.Equal(SocialStatus.Done, store.Apply(a, c, SocialAction.AddFriend));
            // a withdrawing its own request to c removes it, so c has nothing left to accept.
            Assert.Equal(SocialStatus.Done, store.Apply(a, c, SocialAction.DeclineFriend));
            Assert.Equal(SocialStatus.Invalid, store.Apply(c, a, SocialAction.AcceptFriend));

            // Kept in social.json; direct messages go only between online friends.
            var reloaded = new SocialStore(root);
            // A second store on the same root reloads the friend link and the existing codes.
            Assert.True(reloaded.Friends(a, b));
            Assert.Equal(b, reloaded.Ensure("acc-b", "Ben").code);
            var parties = new SocialParties();
            // A direct message between two online friends returns both as recipients; for
            // non-friends, or after removing the friend, the result is empty.
            Assert.Equal(new[] { a, b }, parties.Recipients(a, b, false, reloaded, new HashSet<int> { a, b }));
            Assert.Empty(parties.Recipients(a, c, false, reloaded, new HashSet<int> { a, b, c }));
            Assert.Equal(SocialStatus.Done, reloaded.Apply(a, b, SocialAction.RemoveFriend));
            Assert.Empty(parties.Recipients(a, b, false, reloaded, new HashSet<int> { a, b }));
        }

        [Fact]
        public void PartiesInviteAcceptLeadAndFill()
        {
            var parties = new SocialParties();
            var online = new HashSet<int> { 1, 2, 3, 4, 5, 6 };
            // Inviting without a party makes one led by the inviter; one pending invite per target.
            Assert.Equal(SocialStatus.Done, parties.Apply(1, 2, SocialAction.InviteParty, online, 0));
            // The last argument is the current time in seconds; inviting with no party creates one
            // led by the inviter.
            Assert.Equal(1, parties.Find(1).Leader);
            // Target 2 already has a pending invite from 1, so a second inviter gets Pending.
            Assert.Equal(SocialStatus.Pending, parties.Apply(6, 2, SocialAction.InviteParty, online, 0));
            Assert.Equal(SocialStatus.Done, parties.Apply(2, 1, SocialAction.AcceptParty, online, 1));
            // Accepting removes the invite addressed to 2.
            Assert.DoesNotContain(parties.Invites, i => i.to == 2);
            // A plain member cannot invite, and re-inviting someone already in the party is
            // Invalid.
            Assert.Equal(SocialStatus.NotLeader, parties.Apply(2, 3, SocialAction.InviteParty, online, 1));
            Assert.Equal(SocialStatus.Invalid, parties.Apply(1, 2, SocialAction.InviteParty, online, 1));
            // Party recipients need no store (null) or target (0); they are the sender's party
            // members, 1 and 2.
            Assert.Equal(new[] { 1, 2 }, parties.Recipients(2, 0, true, null, online));

            // An invite lapses after 60 seconds.
            Assert.Equal(SocialStatus.Done, parties.Apply(1, 3, SocialAction.InviteParty, online, 1));
            // The invite was made at 1 and answered at 61; 60 elapsed seconds is already Expired.
            Assert.Equal(SocialStatus.Expired, parties.Apply(3, 1, SocialAction.AcceptParty, online, 61));

            // Four at most.
            foreach (int code in new[] { 3, 4 })
            {
                // Adding 3 and 4 fills the party to four, so a fifth invite is Full.
                Assert.Equal(SocialStatus.Done, parties.Apply(1, code, SocialAction.InviteParty, online, 100));
                Assert.Equal(SocialStatus.Done, parties.Apply(code, 1, SocialAction.AcceptParty, online, 100));
            }
            Assert.Equal(SocialStatus.Full, parties.Apply(1, 5, SocialAction.InviteParty, online, 100));

            // The leader leaves: the next member leads; a member going offline drops out.
            Assert.Equal(SocialStatus.Done, parties.Apply(1, 0, SocialAction.LeaveParty, online, 100));
            // After leader 1 leaves, member 2 leads.
            Assert.Equal(2, parties.Find(2).Leader);
            // Taking 4 offline drops it from the party, so kicking it finds nothing and inviting
            // it reports Offline.
            online.Remove(4);
            Assert.Equal(SocialStatus.NotFound, parties.Apply(2, 4, SocialAction.Kick, online, 100));
            // Promoting hands the lead to 3 in the same party.
            Assert.Equal(SocialStatus.Done, parties.Apply(2, 3, SocialAction.Promote, online, 100));
            Assert.Equal(3, parties.Find(2).Leader);
            Assert.Equal(SocialStatus.Offline, parties.Apply(3, 4, SocialAction.InviteParty, online, 100));
        }

        [Theory]
        [InlineData(100, 1, 100)]
        [InlineData(100, 2, 60)]
        [InlineData(250, 3, 112)]
        [InlineData(100, 4, 30)]
        [InlineData(100, 5, 100)]
        [InlineData(0, 2, 0)]
        public void PartyExperienceIsSharedByMemberCount(long amount, int members, long share)
        {
            // A share is not a plain split: 100 over two gives 60 each, 250 over three gives 112,
            // 100 over four gives 30, five members get the full 100, and zero stays zero.
            Assert.Equal(share, PartyExperiencePolicy.Share(amount, members));
        }

        [Fact]
        public void PartyExperienceStopsAtTheLevelGapAndTheRadius()
        {
            // In these cases the result is blocked when the first value exceeds the second by at
            // least the third (5 vs 3 with 2, 4 vs 3 with 0); a first value below the second (1 vs
            // 9) is not blocked.
            Assert.True(PartyExperiencePolicy.Blocked(5, 3, 2));
            Assert.False(PartyExperiencePolicy.Blocked(4, 3, 2));
            Assert.True(PartyExperiencePolicy.Blocked(4, 3, 0));
            Assert.False(PartyExperiencePolicy.Blocked(1, 9, 1));
            var town = new SelroFen.Core.ShardId("town", 0);
            // The radius is inclusive at 60 units and 60.1 is out; a different shard index is out
            // even at the same point.
            Assert.True(PartyExperiencePolicy.InRange(town, town, Vector3.zero, new Vector3(60, 0, 0)));
            Assert.False(PartyExperiencePolicy.InRange(town, town, Vector3.zero, new Vector3(60.1f, 0, 0)));
            Assert.False(PartyExperiencePolicy.InRange(new SelroFen.Core.ShardId("town", 1), town, Vector3.zero, Vector3.zero));
        }

        // ---------- World chat and system messages ----------

        static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>The chat's message lines (shown ones, or all with hidden), oldest first; the line template is not one.</summary>
        static string[] ChatLines(Together t, bool hidden = false) => t.Boot.ChatMessages.Cast<Transform>().Skip(1)
            .Where(line => hidden || line.gameObject.activeSelf)
            .Select(line => line.Find("Text").GetComponent<TMP_Text>().text).ToArray();

        [Fact]
        public void WorldChatReachesTheOtherPlayerAndSystemMessagesReachBoth()
        {
            using Together t = Start();
            TMP_InputField input = t.Boot.ChatInput;
            Button send = t.Boot.ChatSend;
            // Everything broadcast to the rival's client is collected so the test can see what the
            // other player receives.
            var heard = new List<ChatDelivery>();
            t.Rival.Client.RegisterBroadcast<ChatDelivery>((delivery, _) => heard.Add(delivery));
            Frames(5);
            // The greeting shows with the friend and party route bar in the chat (hidden on the
            // all-messages tab), and the social window's 5 s poll refreshes its routes without a fault.
            Assert.Contains(LocalizationLine("chat.connected"), ChatLines(t));
            // The friend and party route bar is hidden on the all-messages tab.
            Assert.False(t.Boot.Chat.transform.Find("SocialRoute").gameObject.activeSelf);
            // The first exception logged during 360 frames, which is longer than the 5 s poll, is
            // kept; the ??= stops later logs from replacing it.
            string thrown = null;
            Application.LogCallback log = (text, _, type) => thrown ??= type == LogType.Exception ? text : null;
            Application.logMessageReceived += log;
            Frames(6 * 60);
            Application.logMessageReceived -= log;
            Assert.Null(thrown);

            // Outer spaces are trimmed while inner runs stay, the field is cleared, and the rival
            // receives one Shout.
            input.text = "  hello   world  ";
            send.onClick.Invoke();
            Assert.Equal("", input.text);
            Assert.Equal("hello   world", ChatLines(t).Last());
            Frames(2);
            Assert.Equal(new[] { "hello   world" }, heard.Select(d => d.Message));
            Assert.Equal(ChatMessageType.Shout, heard[0].Type);

            // The rival's shout reaches the host, but the rival's own list stays at one item, so
            // the sender is not sent its own shout.
            t.Rival.Client.Broadcast(new ChatRequest { Message = "hi tamer" });
            Frames(2);
            Assert.Equal("hi tamer", ChatLines(t).Last());
            Assert.Single(heard);

            // An empty or blank message is not sent and the field keeps it.
            int lines = ChatLines(t).Length;
            // Sixty frames pass the half-second throttle, so the blank case below is refused for
            // its content and not because of timing.
            Frames(60);
            input.text = "   ";
            send.onClick.Invoke();
            // Neither the button nor Enter sends blank text, and the field keeps it as typed.
            input.onSubmit.Invoke(input.text);
            Frames(2);
            Assert.Equal(lines, ChatLines(t).Length);
            Assert.Single(heard);
            Assert.Equal("   ", input.text);

            // A system message reaches both players: the host's chat and the rival's broadcast,
            // typed System.
            ChatService.Instance.BroadcastSystemMessage("Server restarts soon");
            Frames(2);
            Assert.Equal("Server restarts soon", ChatLines(t).Last());
            Assert.Equal(ChatMessageType.System, heard.Last().Type);
            Assert.Equal("Server restarts soon", heard.Last().Message);
        }

        [Fact]
        public void ShoutsAreCleanedAndThrottled()
        {
            using Together t = Start();
            // The line count is taken first so the test can show that only one of the two quick
            // shouts is added.
            int lines = ChatLines(t).Length;
            // Control characters go, the text is cut to 180, and a second shout within half a
            // second is dropped.
            t.Rival.Client.Broadcast(new ChatRequest { Message = "a\tb\n" + new string('x', 300) });
            // The second shout comes in the same frame, inside half a second, so it is dropped.
            t.Rival.Client.Broadcast(new ChatRequest { Message = "too soon" });
            Frames(2);
            string[] now = ChatLines(t);
            Assert.Equal(lines + 1, now.Length);
            // Removing the tab and newline leaves "ab" plus 300 x's; cut to 180 characters that is
            // "ab" plus 178 x's.
            Assert.Equal("ab" + new string('x', 178), now.Last());
            // Forty frames are more than half a second at 60 frames per second, so the next shout
            // is accepted.
            Frames(40);
            t.Rival.Client.Broadcast(new ChatRequest { Message = "later" });
            Frames(2);
            Assert.Equal("later", ChatLines(t).Last());
        }

        /// <summary>
        /// Reads the text for a localization key so chat checks match the current language.
        /// </summary>
        static string LocalizationLine(string key) => SelroFen.Localization.LocalizationService.Get(key);
    }
}
