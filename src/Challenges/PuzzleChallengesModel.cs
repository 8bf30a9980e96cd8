/*
 * Runs timed puzzle challenges on one shared session base: the constructor shuffles the
 * definition's species ids into Pool, Submit forwards a choice to the subclass only when token,
 * Revision and ValidChoice all agree, and ApplyChoice rebuilds Board and Choices. Snapshot hands
 * out copies of that state.
 */
using System;
using System.Linq;
using UnityEngine;
namespace SelroFen.Challenges {
 /// <summary>
 /// Revision rises on every state change; a Submit carrying an older value came from a stale
 /// snapshot and is refused.
 /// </summary>
 public abstract class PuzzleChallengeSession:IChallengeSession { protected readonly System.Random Random;protected readonly int[] Pool;protected readonly int Goal,MistakeLimit,MoveLimit; protected int Revision,Turns,Found,Mistakes,Progress,Target,Feedback;protected readonly double Expires;protected double RevealUntil;
  protected int[] Board=Array.Empty<int>(),Choices=Array.Empty<int>();public string Token{get;}=Guid.NewGuid().ToString("N");public ChallengeStatus Status{get;protected set;}=ChallengeStatus.Playing;
  /// <summary>
  /// Expires is fixed at creation as now plus the definition's seconds.
  /// </summary>
  protected PuzzleChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random){if(d==null||!d.IsValid||!double.IsFinite(now)||random==null)throw new ArgumentException("Invalid puzzle rules.");Random=random;Pool=d.species.Select(s=>s.id).ToArray();Shuffle(Pool);Goal=d.rounds;MistakeLimit=d.mistakes;MoveLimit=d.moves;Expires=now+d.seconds;}
  protected void Shuffle(int[] values){for(var i=values.Length-1;i>0;i--){var j=Random.Next(i+1);(values[i],values[j])=(values[j],values[i]);}}
  /// <summary>
  /// Expiry is checked first, so a timed-out Playing or Revealing session is Lost even mid-reveal;
  /// finished sessions never change.
  /// </summary>
  public void Tick(double now){if(!double.IsFinite(now)||(Status!=ChallengeStatus.Playing&&Status!=ChallengeStatus.Revealing))return;if(now>=Expires){Status=ChallengeStatus.Lost;Revision++;return;}if(Status==ChallengeStatus.Revealing&&now>=RevealUntil){Status=ChallengeStatus.Playing;Revision++;}}
  /// <summary>
  /// Turns and Revision are bumped before ApplyChoice, so subclasses see the move already counted.
  /// </summary>
  public bool Submit(ChallengeAction action,int choice,int revision,string token,double now){if(!double.IsFinite(now))return false;Tick(now);if(action!=ChallengeAction.Choose||Status!=ChallengeStatus.Playing||token!=Token||revision!=Revision||!ValidChoice(choice))return false;Turns++;Revision++;ApplyChoice(choice,now);return true;}
  protected abstract bool ValidChoice(int choice);protected abstract void ApplyChoice(int choice,double now);
  /// <summary>
  /// Feedback is 1 after a correct pick and 2 after a wrong one.
  /// </summary>
  protected void Score(bool correct){Feedback=correct?1:2;if(correct)Found++;else Mistakes++;if(Found>=Goal)Status=ChallengeStatus.Won;else if(Mistakes>=MistakeLimit)Status=ChallengeStatus.Lost;}
  protected virtual int[] VisibleBoard()=>(int[])Board.Clone();
  public ChallengeSnapshot Snapshot(double now){Tick(now);return new ChallengeSnapshot{Token=Token,Revision=Revision,Turns=Turns,MaxTurns=MoveLimit,Found=Found,Pairs=Goal,OpponentScore=Mistakes,Status=Status,SecondsLeft=(float)Math.Max(0,Expires-now),Visible=VisibleBoard(),Matched=Array.Empty<bool>(),PuzzleChoices=(int[])Choices.Clone(),PuzzleTarget=Target,PuzzleProgress=Progress,PuzzleFeedback=Feedback,PuzzlePhaseSeconds=Status==ChallengeStatus.Revealing?(float)Math.Max(0,RevealUntil-now):0};}
 }
 public sealed class EchoChallengeSession:PuzzleChallengeSession { private readonly int _length;private readonly double _study;public EchoChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random):base(d,now,random){_length=d.sequenceLength;_study=d.studySeconds;Choices=Pool.Take(4).ToArray();BeginRound(now);}
  /// <summary>
  /// Sequence length grows per solved round up to 8: sequenceLength 3 with Found 2 gives 5, shown
  /// for studySeconds.
  /// </summary>
  private void BeginRound(double now){Board=Enumerable.Range(0,Math.Min(8,_length+Found)).Select(_=>Choices[Random.Next(Choices.Length)]).ToArray();Progress=0;Status=ChallengeStatus.Revealing;RevealUntil=now+_study;}protected override bool ValidChoice(int c)=>c>=0&&c<Choices.Length;
  /// <summary>
  /// A wrong button costs a mistake and deals a new sequence; the round scores only after its last
  /// element.
  /// </summary>
  protected override void ApplyChoice(int c,double now){if(Choices[c]!=Board[Progress]){Score(false);if(Status==ChallengeStatus.Playing)BeginRound(now);return;}Progress++;Feedback=1;if(Progress<Board.Length)return;Score(true);if(Status==ChallengeStatus.Playing)BeginRound(now);}
  /// <summary>
  /// While Playing the sequence is replaced by zeros of equal length, so it must be recalled.
  /// </summary>
  protected override int[] VisibleBoard()=>Status==ChallengeStatus.Revealing||Status==ChallengeStatus.Won?(int[])Board.Clone():new int[Board.Length];}
 public sealed class IntruderChallengeSession:PuzzleChallengeSession { private int _answer;public IntruderChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random):base(d,now,random){BeginRound();}
  /// <summary>
  /// One odd species hidden among twelve; any pick scores and, unless the game ended, deals a new
  /// board.
  /// </summary>
  private void BeginRound(){Shuffle(Pool);Board=Enumerable.Repeat(Pool[0],12).ToArray();_answer=Random.Next(Board.Length);Board[_answer]=Pool[1];}protected override bool ValidChoice(int c)=>c>=0&&c<Board.Length;protected override void ApplyChoice(int c,double now){Score(c==_answer);if(Status==ChallengeStatus.Playing)BeginRound();}}
 public sealed class CensusChallengeSession:PuzzleChallengeSession { private int _answer;public CensusChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random):base(d,now,random){BeginRound();}
  /// <summary>
  /// Target fills 2 to 7 cells, the rest come from Pool[1] to Pool[3]; buttons offer _answer-1 to
  /// _answer+2 shuffled.
  /// </summary>
  private void BeginRound(){Shuffle(Pool);Target=Pool[0];_answer=Random.Next(2,8);Board=Enumerable.Range(0,12).Select(i=>i<_answer?Target:Pool[1+Random.Next(3)]).ToArray();Shuffle(Board);Choices=new[]{_answer-1,_answer,_answer+1,_answer+2};Shuffle(Choices);}
  protected override bool ValidChoice(int c)=>c>=0&&c<Choices.Length;protected override void ApplyChoice(int c,double now){Score(Choices[c]==_answer);if(Status==ChallengeStatus.Playing)BeginRound();}}
 public sealed class TreasureChallengeSession:PuzzleChallengeSession { private readonly int _treasure;public TreasureChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random):base(d,now,random){Board=Enumerable.Repeat(-1,16).ToArray();_treasure=Random.Next(16);} protected override bool ValidChoice(int c)=>c>=0&&c<Board.Length&&Board[c]<0;
  /// <summary>
  /// A 4x4 grid reveals Manhattan distance to the treasure: cell 5 against treasure 14 shows 1+2=3.
  /// Progress holds the last pick plus one; only the move limit loses.
  /// </summary>
  protected override void ApplyChoice(int c,double now){int d=Math.Abs(c%4-_treasure%4)+Math.Abs(c/4-_treasure/4);Board[c]=d;Target=d;Progress=c+1;if(d==0){Found=1;Status=ChallengeStatus.Won;return;}if(Turns>=MoveLimit)Status=ChallengeStatus.Lost;}}
 /// <summary>
 /// Scrambles by toggling scramble distinct cells; if all stay lit, toggling the centre ensures an
 /// unsolved start.
 /// </summary>
 public sealed class BeaconsChallengeSession:PuzzleChallengeSession { public BeaconsChallengeSession(PuzzleChallengeDefinition d,double now,System.Random random):base(d,now,random){Board=Enumerable.Repeat(1,9).ToArray();var cells=Enumerable.Range(0,9).ToArray();Shuffle(cells);foreach(var c in cells.Take(d.scramble))Toggle(c);if(Board.All(v=>v==1))Toggle(4);}
  /// <summary>
  /// Flips a cell and its orthogonal neighbours: 4 flips 1, 3, 4, 5, 7.
  /// </summary>
  protected override bool ValidChoice(int c)=>c>=0&&c<Board.Length;private void Toggle(int cell){for(var i=0;i<Board.Length;i++)if(Math.Abs(i%3-cell%3)+Math.Abs(i/3-cell/3)<=1)Board[i]=1-Board[i];}
  /// <summary>
  /// The win check precedes the move limit, so solving on the final move still wins.
  /// </summary>
  protected override void ApplyChoice(int c,double now){Toggle(c);if(Board.All(v=>v==1)){Found=1;Status=ChallengeStatus.Won;return;}if(Turns>=MoveLimit)Status=ChallengeStatus.Lost;}}
}
