/*
 * Defines NPC challenges as Unity assets and runs the memory game. A ChallengeDefinition holds
 * bilingual dialogue, a time limit and a reward. Each concrete definition validates its settings
 * in IsValid and builds a fresh IChallengeSession in CreateSession. The memory session advances
 * only through Tick, Flip and Snapshot, each given the caller's current time, and it accepts a
 * move only when the client echoes the current revision and token. ChallengeNpc attaches a
 * definition to an NPC. ChallengeRewardTransaction grants the reward unless its receipt is already
 * recorded, and rolls the profile back if saving throws.
 */
using System;
using System.Linq;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.Progression;
using UnityEngine;

namespace SelroFen.Challenges
{
    /// <summary>
    /// Localized lets LocalizationService.Select choose between the two texts.
    /// </summary>
    [Serializable] public sealed class ChallengeCopy { [TextArea(2, 5)] public string spanish; [TextArea(2, 5)] public string english; public string Localized => LocalizationService.Select(spanish, english); public ChallengeCopy(string es, string en) { spanish = es; english = en; } }
    public abstract class ChallengeDefinition : ScriptableObject {
        [Tooltip("Permanent reward identity. Changing it permits another reward in existing worlds.")] public string challengeId = "memory-garden"; [Header("Dialogue - ASCII text supported by the game font")] public ChallengeCopy title = new ChallengeCopy("Memoria Feralis","Feralis Memory"),
            invitation = new ChallengeCopy("Cada Feralis deja una huella. Un buen Domador sabe reconocerla. Encuentra las parejas antes de que el tiempo se agote. Estas listo para el reto?","Every Feralis leaves a trace. A good Tamer knows how to recognize it. Find the pairs before time runs out. Ready for the challenge?"),
            instructions = new ChallengeCopy("Revela dos cartas por turno. Las parejas permanecen visibles; las demas vuelven a ocultarse. Observa, recuerda y confia en tu instinto.","Reveal two cards each turn. Matches stay visible; the others turn back over. Observe, remember and trust your instincts."),
            victory = new ChallengeCopy("No se te escapa ni una huella! Has demostrado tener memoria de Domador. Este regalo es tuyo.","Not a single trace escapes you! You have a Tamer's memory. This gift is yours."),
            defeat = new ChallengeCopy("Hasta el mejor Domador pierde el rastro alguna vez. Respira y vuelve a intentarlo: las huellas te esperan.","Even the best Tamer loses the trail sometimes. Take a breath and try again: the traces await."),
            completed = new ChallengeCopy("Tu memoria deja huella, Domador. Que te guie hacia nuevas aventuras!","Your memory leaves a mark, Tamer. May it guide you toward new adventures!"); [Range(15,600)]public int seconds = 120; [Header("One reward per character / world / challenge ID")]
        [Min(0)] public long gems = 50; public RewardItem[] items = Array.Empty<RewardItem>(); public abstract bool IsValid { get; } public abstract string Rules { get; } public abstract Sprite PreviewPortrait { get; } public string Receipt => "npc-challenge:"+challengeId;
        /// <summary>
        /// The now value starts the session clock. Expiry and reveal deadlines are stored as
        /// absolute times, so later calls must pass times from the same source.
        /// </summary>
        public abstract IChallengeSession CreateSession(double now, System.Random random);
        /// <summary>
        /// A reward must be non-empty: gems above zero or at least one item. There can be at most 8
        /// items, each with a non-blank item id and a positive quantity.
        /// </summary>
        protected bool CommonValid => RewardCatalog.ValidId(challengeId) && seconds>=15 && seconds<=600 && gems>=0 && items!=null && items.Length<=8 && (gems>0 || items.Length>0) && items.All(i=>i!=null && i.item != null && !string.IsNullOrWhiteSpace(i.item.itemId) && i.quantity>0);
    }
    [CreateAssetMenu(menuName="Feralis/Challenges/Memory", fileName="MemoryChallenge")] public sealed class MemoryChallengeDefinition:ChallengeDefinition {
        [Header("Memory - unique portraits, randomly selected each round")] public FeralisDefinition[] species = Array.Empty<FeralisDefinition>();
        [Range(2,8)] public int pairs = 6; [Range(2,100)] public int turns = 20; [Range(.6f,3)] public float mismatchSeconds=1.15f;
        /// <summary>
        /// Species need positive, distinct ids and distinct portraits, and there must be at least
        /// as many species as pairs. The rule turns &gt;= pairs keeps a flawless game possible; for
        /// example, 6 pairs in 6 turns means every turn must match.
        /// </summary>
        public override bool IsValid => CommonValid && pairs>=2 && pairs<=8 && turns>=pairs && turns<=100 && seconds>=15 && seconds<=600 && mismatchSeconds>=.6f && mismatchSeconds<=3 && species!=null && species.Length<=80 && species.All(s=>s!=null && s.id>0 && s.portraitSprite!=null) && species.Select(s=>s.id).Distinct().Count()==species.Length && species.Length>=pairs && species.Select(s=>s.portraitSprite).Distinct().Count()==species.Length;
        public override string Rules => LocalizationService.Select($"{pairs} parejas / {turns} turnos\n{seconds} segundos por partida", $"{pairs} pairs / {turns} turns\n{seconds} seconds per game");
        public override Sprite PreviewPortrait => species?.FirstOrDefault()?.portraitSprite;
        public override IChallengeSession CreateSession(double now, System.Random random) => new MemoryChallengeSession(species.Select(s=>s.id).ToArray(), pairs, turns, seconds, mismatchSeconds, now, random);
    }
    public sealed partial class MemoryChallengeSession : IChallengeSession {
        /// <summary>
        /// _first and _second are face-up unmatched indices, with -1 meaning none. _revision rises
        /// on every accepted flip and on every state change made by Tick.
        /// </summary>
        private readonly int[] _board; private readonly bool[] _matched; private readonly int _maxTurns; private readonly double _expires, _revealDuration; private double _hideAt; private int _first=-1,_second=-1,_turns,_found,_revision;
        public string Token { get; } public ChallengeStatus Status { get; private set; } = ChallengeStatus.Playing;
        /// <summary>
        /// This is a Fisher-Yates shuffle: random.Next(i + 1) picks j in 0..i, so each position
        /// from the end down to 1 swaps once with itself or an earlier one.
        /// </summary>
        private static void Shuffle(int[] values, System.Random random){ for(int i=values.Length-1;i>0;i--){ int j=random.Next(i+1),t=values[i];values[i]=values[j];values[j]=t; } }
        /// <summary>
        /// Expiry is checked before the reveal ends, so a mismatch still showing at the deadline is
        /// Lost. A finished reveal hides both cards and loses if the last turn was used, for
        /// example turn 20 of 20.
        /// </summary>
        public void Tick(double now){ if(Status!=ChallengeStatus.Playing && Status!=ChallengeStatus.Revealing) return; if(now>=_expires){Status=ChallengeStatus.Lost;_revision++;return;} if(Status==ChallengeStatus.Revealing && now>=_hideAt){_first=_second=-1;Status=_turns>=_maxTurns?ChallengeStatus.Lost:ChallengeStatus.Playing;_revision++;} }
        /// <summary>
        /// Tick runs first so any pending expiry or reveal end applies before validation. A match
        /// is tested for victory before the turn limit, so matching the last pair on the final turn
        /// wins; with 6 pairs, that is _found reaching 6 on a 12-cell board. A mismatch enters
        /// Revealing, which refuses flips until _hideAt.
        /// </summary>
        public bool Flip(int index,int revision,string token,double now){ Tick(now); if(token!=Token || revision != _revision || Status!=ChallengeStatus.Playing || index<0 || index>=_board.Length || _matched[index] || index==_first) return false; _revision++; if(_first<0){_first=index; return true;} _second=index; _turns++; if(_board[_first]==_board[_second]){_matched[_first]=_matched[_second]=true;_first=_second=-1;_found++;Status=_found*2==_board.Length?ChallengeStatus.Won:_turns>=_maxTurns?ChallengeStatus.Lost:ChallengeStatus.Playing;} else {Status=ChallengeStatus.Revealing;_hideAt=now+_revealDuration;} return true; }
        public bool Submit(ChallengeAction action,int choice,int revision,string token,double now)=> action==ChallengeAction.Flip && Flip(choice,revision,token,now);
        /// <summary>
        /// Visible holds board values only for matched and selected cells, and 0 elsewhere. Matched
        /// is a clone, so changing it does not affect the session.
        /// </summary>
        public ChallengeSnapshot Snapshot(double now){ Tick(now); int[] visible=new int[_board.Length]; for(int i=0;i<visible.Length;i++) if(_matched[i] || i==_first || i==_second) visible[i]=_board[i]; return new ChallengeSnapshot{Token=Token,Revision=_revision,Turns=_turns,MaxTurns=_maxTurns,Found=_found,Pairs=_board.Length/2,SecondsLeft=(float)Math.Max(0,_expires-now),Status=Status,Visible=visible,Matched=(bool[])_matched.Clone()}; }
    }
    [CreateAssetMenu(menuName="Feralis/Challenges/Puzzle", fileName="PuzzleChallenge")] public sealed class PuzzleChallengeDefinition : ChallengeDefinition {
        public PuzzleKind kind; public FeralisDefinition[] species=Array.Empty<FeralisDefinition>(); [Range(1,6)] public int rounds=4; [Range(1,5)] public int mistakes=3;
        [Range(2,4)] public int sequenceLength=3; [Range(3,10)] public float studySeconds=5; [Range(4,30)] public int moves=16; [Range(2,6)] public int scramble=3;
        /// <summary>
        /// Beacons also needs moves &gt;= scramble; for example, scramble 3 with 2 moves is
        /// invalid. Every kind needs at least 4 species.
        /// </summary>
        public override bool IsValid => CommonValid && Enum.IsDefined(typeof(PuzzleKind),kind) && rounds>=1 && rounds<=6 && mistakes>=1 && mistakes<=5 && sequenceLength>=2 && sequenceLength<=4 && studySeconds>=3 && studySeconds<=10 && moves>=4 && moves<=30 && scramble>=2 && scramble<=6 && (kind!=PuzzleKind.Beacons || moves>=scramble) && species!=null && species.Length>=4 && species.Length<=80 && species.All(s=>s!=null && s.id>0 && s.portraitSprite!=null) && species.Select(s=>s.id).Distinct().Count()==species.Length && species.Select(s=>s.portraitSprite).Distinct().Count()==species.Length;
        /// <summary>
        /// Treasure and Beacons show a move budget; other kinds show rounds and mistakes.
        /// </summary>
        public override string Rules => kind switch { PuzzleKind.Treasure => LocalizationService.Select($"{moves} movimientos / {seconds} segundos",$"{moves} moves / {seconds} seconds"), PuzzleKind.Beacons => LocalizationService.Select($"{moves} movimientos / {seconds} segundos",$"{moves} moves / {seconds} seconds"), _ => LocalizationService.Select($"{rounds} rondas / hasta {mistakes} errores / {seconds} segundos",$"{rounds} rounds / up to {mistakes} mistakes / {seconds} seconds") };
        public override Sprite PreviewPortrait => species?.FirstOrDefault()?.portraitSprite;
        /// <summary>
        /// A kind matching none of the five cases throws ArgumentOutOfRangeException.
        /// </summary>
        public override IChallengeSession CreateSession(double now,System.Random random)=>kind switch {PuzzleKind.Echo=>new EchoChallengeSession(this,now,random),PuzzleKind.Intruder=>new IntruderChallengeSession(this,now,random),PuzzleKind.Census=>new CensusChallengeSession(this,now,random),PuzzleKind.Treasure=>new TreasureChallengeSession(this,now,random),PuzzleKind.Beacons=>new BeaconsChallengeSession(this,now,random),_=>throw new ArgumentOutOfRangeException()};
    }

    [DisallowMultipleComponent][RequireComponent(typeof(MissionNpcTarget))] public sealed class ChallengeNpc:MonoBehaviour{public ChallengeDefinition challenge; public MissionNpcTarget Target=>GetComponent<MissionNpcTarget>();}
    /// <summary>
    /// Checks run in order. Bad input yields Invalid, and a recorded receipt yields AlreadyClaimed;
    /// after that, a maxed revision, gem overflow or refused loot yields Invalid. The 78-character
    /// cap leaves 64 characters of id after the 14-character prefix. Overflow example: a profile
    /// holding long.MaxValue - 10 gems has a grant of 11 refused. The new inventory and copied
    /// rewards are set before save. If save throws, inventory, rewards and savedAtUtc are restored
    /// and SaveFailed is returned.
    /// </summary>
    public static class ChallengeRewardTransaction { public static ChallengeStatus Apply(PlayerProgressProfile profile,string receipt,long gems,InventoryStack[] items,System.Action<PlayerProgressProfile> save){ if(profile?.inventory==null || !profile.inventory.IsValid() || profile.rewards==null || !profile.rewards.IsValid() || save==null || string.IsNullOrWhiteSpace(receipt) || !receipt.StartsWith("npc-challenge:", StringComparison.Ordinal) || receipt.Length>78 || gems<0 || items==null)return ChallengeStatus.Invalid; if(profile.inventory.receipts.Contains(receipt))return ChallengeStatus.AlreadyClaimed; if(profile.rewards.revision==long.MaxValue || gems>long.MaxValue-profile.rewards.gems || !profile.inventory.TryGrantLoot(items,receipt,out var inventory))return ChallengeStatus.Invalid; var oldInv=profile.inventory;var oldReward=profile.rewards;var oldAt=profile.savedAtUtc;var rewards=oldReward.Copy();rewards.gems+=gems;rewards.revision++;profile.inventory=inventory;profile.rewards=rewards;try{save(profile);return ChallengeStatus.Claimed;}catch{profile.inventory=oldInv;profile.rewards=oldReward;profile.savedAtUtc=oldAt;return ChallengeStatus.SaveFailed;} } }
}
