/*
 * Defines a rock-paper-scissors duel: the asset holds sprites, limits and bilingual texts and
 * builds a session with them. The session draws the opponent's sign before each round, resolves a
 * Submit at once, then stays Revealing for a fixed time; Tick ends the reveal and either settles
 * the match or starts the next round.
 */
using System;
using UnityEngine;
namespace SelroFen.Challenges
{
    // Rock (0), paper (1), and scissors (2) defeat one particular opponent
    // each: player - opponent == 1 wins, 0 ties, and -1 loses modulo three.
    [CreateAssetMenu(menuName="Feralis/Challenges/Rock Paper Scissors",fileName="RpsChallenge")]
    public sealed class RpsChallengeDefinition:ChallengeDefinition
    {
        [Header("Rock / Paper / Scissors")] public Sprite rock,paper,scissors;
        public Sprite opponentPortrait;
        /// <summary>
        /// The Range limits on these three fields match IsValid and the session constructor, which
        /// throws outside them.
        /// </summary>
        [Range(1,5)] public int winsRequired=3;
        [Range(3,30)] public int maximumRounds=12;
        [Range(.6f,3)] public float revealSeconds=1.4f;
        public RpsChallengeDefinition()
        {
            challengeId=string.Empty;seconds=90;gems=35;
            title=new("Piedra, Papel o Tijeras","Rock, Paper, Scissors");
            invitation=new("Piedra, papel o tijeras: cada senal tiene un rival al que vence. Listo para poner a prueba tu instinto?",
                "Rock, paper or scissors: each sign beats one rival. Ready to test your instincts?");
            instructions=new("Elige una senal y observa el resultado. Los empates no dan puntos. Alcanza la meta antes que el guardian.",
                "Choose a sign and watch the result. Draws award no points. Reach the goal before the keeper.");
            victory=new("Bien jugado, Domador! El premio es tuyo.","Well played, Tamer! The prize is yours.");
            defeat=new("Cada ronda es una nueva oportunidad. Vuelve a intentarlo sin gastar items.",
                "Every round is a new opportunity. Try again without spending items.");
            completed=new("Buen instinto, Domador. Nos esperan muchas historias que contar.",
                "Good instincts, Tamer. There are many stories ahead of us.");
        }
        /// <summary>
        /// maximumRounds must be at least winsRequired, else the goal could never be reached.
        /// </summary>
        public override bool IsValid=>CommonValid&&winsRequired>=1&&winsRequired<=5&&
            maximumRounds>=winsRequired&&maximumRounds<=30&&revealSeconds>=.6f&&revealSeconds<=3&&
            rock!=null&&paper!=null&&scissors!=null;
        /// <summary>
        /// Any index outside 0 to 2, such as the -1 of a hidden sign, returns no sprite.
        /// </summary>
        public Sprite Icon(int choice)=>choice==2?scissors:choice==1?paper:choice==0?rock:null;
        public override Sprite PreviewPortrait=>opponentPortrait;
        public override string Rules=>SelroFen.Localization.LocalizationService.Select(
            $"Primero en ganar {winsRequired}\nMaximo {maximumRounds} rondas / {seconds} s",
            $"First to {winsRequired} wins\nUp to {maximumRounds} rounds / {seconds} s");
        /// <summary>
        /// seconds is passed on unchanged; the session throws unless it lies between 15 and 600.
        /// </summary>
        public override IChallengeSession CreateSession(double now,System.Random random)=>new RpsChallengeSession(
            winsRequired,maximumRounds,seconds,revealSeconds,now,random);
    }
    public sealed class RpsChallengeSession:IChallengeSession
    {
        private readonly System.Random _random; private readonly int _goal,_limit; private readonly double _expires,_revealSeconds;
        private double _revealUntil; private int _opponent,_revision,_rounds,_wins,_losses;
        /// <summary>
        /// _player stays -1 until a sign is chosen in the current round, which keeps both signs
        /// hidden in snapshots.
        /// </summary>
        private int _player=-1;
        public string Token{get;}=Guid.NewGuid().ToString("N");
        public ChallengeStatus Status{get;private set;}=ChallengeStatus.Playing;
        public RpsChallengeSession(int goal,int limit,double seconds,double reveal,double now,System.Random random)
        {
            if(goal<1||goal>5||limit<goal||limit>30||!double.IsFinite(now)||!double.IsFinite(seconds)||
                seconds<15||seconds>600||!double.IsFinite(reveal)||reveal<.6||reveal>3||random==null)
                throw new ArgumentException("Invalid duel rules");
            _goal=goal;_limit=limit;_expires=now+seconds;_revealSeconds=reveal;_random=random;_opponent=_random.Next(3);
        }
        public static int Compare(int player,int opponent)
        {
            if(player<0||player>2||opponent<0||opponent>2) throw new ArgumentOutOfRangeException();
            // Adding 3 keeps the remainder non-negative: rock 0 against paper 1 gives 2, a loss,
            // while paper against rock gives 1, a win.
            var difference=(player-opponent+3)%3;
            if(difference==1) return 1;
            return difference==0?0:-1;
        }
        public void Tick(double now)
        {
            if(!double.IsFinite(now)||(Status!=ChallengeStatus.Playing&&Status!=ChallengeStatus.Revealing)) return;
            if(Status==ChallengeStatus.Revealing)
            {
                // Expiry waits until the reveal ends; then reaching the goal wins even if time
                // also ran out.
                if(now<_revealUntil) return;
                _revision++;
                if(_wins>=_goal) { Status=ChallengeStatus.Won; return; }
                if(_losses>=_goal||_rounds>=_limit||now>=_expires) { Status=ChallengeStatus.Lost; return; }
                // A new round clears the shown sign and draws the next opponent sign.
                _player=-1; _opponent=_random.Next(3); Status=ChallengeStatus.Playing;
            }
            if(now>=_expires) { Status=ChallengeStatus.Lost; _revision++; }
        }
        public bool Submit(ChallengeAction action,int choice,int revision,string token,double now)
        {
            // Tick runs first so a finished reveal or lapsed timer is applied before the request
            // is checked.
            if(!double.IsFinite(now)) return false;Tick(now);
            if(action!=ChallengeAction.Choose||token!=Token||revision!=_revision||Status!=ChallengeStatus.Playing||choice<0||choice>2)
                return false;
            _player=choice;_rounds++;_revision++;
            var result=Compare(_player,_opponent);
            // Draws add to neither tally but still use up a round.
            if(result>0)_wins++;else if(result<0)_losses++;
            // The outcome is decided now, but Won or Lost is only set by Tick once the reveal
            // ends.
            Status=ChallengeStatus.Revealing;_revealUntil=now+_revealSeconds;
            return true;
        }
        public ChallengeSnapshot Snapshot(double now)
        {
            Tick(now);bool shown=_player>=0;
            // Both signs are shown once the player has chosen, and remain after a win or loss
            // decided by a reveal; before that the pair is -1, -1.
            return new ChallengeSnapshot{Token=Token,Revision=_revision,Status=Status,Turns=_rounds,MaxTurns=_limit,
                Found=_wins,Pairs=_goal,OpponentScore=_losses,SecondsLeft=(float)Math.Max(0,_expires-now),
                Visible=shown?new[]{_player,_opponent}:new[]{-1,-1},Matched=Array.Empty<bool>()};
        }
    }
}
