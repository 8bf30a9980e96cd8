/*
 * Keeps a catalog of achievement definitions and a per-player achievement record, and grants
 * achievement and domain rewards. Observe builds the record from the player profile: it takes the
 * stored values and raises them with current levels, claimed missions, the current area and owned
 * creatures. Progress then measures one definition against that record. Both transaction classes
 * check their input, build new achievement, reward and inventory values, assign them to the
 * profile and call the save callback. If the callback throws, they put back the previous objects
 * and saved timestamp, and the achievement transaction also uses a revision number to reject stale
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Items;
using SelroFen.Missions;
using UnityEngine;

namespace SelroFen.Progression
{
    [CreateAssetMenu(menuName="Feralis/Progression/Achievements")]
    public sealed class AchievementCatalog : ScriptableObject
    {
        public const string ResourcePath = "Progression/AchievementCatalog";
        public AchievementDefinition[] entries = Array.Empty<AchievementDefinition>();
        public Sprite badge, wingLeft, wingRight, gem;
        /// <summary>
        /// Matches ids with ordinal string equality and returns null when no entry has the id.
        /// </summary>
        public AchievementDefinition Find(string id){return entries.FirstOrDefault(x=>x.id==id);}
        /// <summary>
        /// An empty catalog counts as invalid, so both transactions reject it. Prestige must be in
        /// 0..5, every item reward needs a positive quantity, and ids must be unique under ordinal
        /// comparison.
        /// </summary>
        public bool IsValid=>entries!=null&&entries.Length>0&&entries.All(x=>x!=null&&RewardCatalog.ValidId(x.id)&&!string.IsNullOrWhiteSpace(x.nameSpanish)&&!string.IsNullOrWhiteSpace(x.nameEnglish)&&!string.IsNullOrWhiteSpace(x.bodySpanish)&&!string.IsNullOrWhiteSpace(x.bodyEnglish)&&x.target>0&&x.gems>=0&&x.prestige>=0&&x.prestige<=5&&Enum.IsDefined(typeof(AchievementKind),x.kind)&&Enum.IsDefined(typeof(AchievementCategory),x.category)&&x.members!=null&&x.items!=null&&x.items.All(i=>i!=null&&i.item!=null&&i.quantity>0))&&entries.Select(x=>x.id).Distinct(StringComparer.Ordinal).Count()==entries.Length;
    }

    [Serializable]
    public sealed class AchievementSpecies
    {
        public int id;
        public int quality;
        public bool prismatic, prismaticPerfect;
        /// <summary>
        /// A shallow clone gives an independent copy because every field is a value type.
        /// </summary>
        public AchievementSpecies Copy(){return (AchievementSpecies)MemberwiseClone();}
    }

    [Serializable]
    public sealed class AchievementProgress
    {
        /// <summary>
        /// The revision must equal the revision the caller passes to AchievementTransaction.Apply,
        /// and it goes up by one on every committed apply.
        /// </summary>
        public long revision, conversions;
        public int characterLevel=1, feralisLevel=1, missions;
        public string equipped="";
        public List<string> claims=new List<string>();
        public List<string> areas=new List<string>();
        public List<AchievementSpecies> species=new List<AchievementSpecies>();
        /// <summary>
        /// Quality is the sum of four IVs and is capped at 400. The perfect prismatic flag needs
        /// both the prismatic flag and quality 400. Equipped must be empty or an id already
        /// claimed. Claims, areas and species ids must each be unique.
        /// </summary>
        public bool IsValid=>revision>=0&&conversions>=0&&characterLevel>=1&&feralisLevel>=1&&missions>=0&&claims!=null&&claims.All(RewardCatalog.ValidId)&&claims.Distinct().Count()==claims.Count&&areas!=null&&areas.All(x=>!string.IsNullOrWhiteSpace(x))&&areas.Distinct().Count()==areas.Count&&(string.IsNullOrEmpty(equipped)||claims.Contains(equipped))&&species!=null&&species.All(x=>x!=null&&x.id>0&&x.quality>=0&&x.quality<=400&&(!x.prismaticPerfect||(x.prismatic&&x.quality==400)))&&species.Select(x=>x.id).Distinct().Count()==species.Count;
        /// <summary>
        /// The lists are deep-copied, so the transaction can change its working record while the
        /// stored record stays the same until commit.
        /// </summary>
        public AchievementProgress Copy(){return new AchievementProgress{revision=revision,conversions=conversions,characterLevel=characterLevel,feralisLevel=feralisLevel,missions=missions,equipped=equipped,claims=new List<string>(claims),areas=new List<string>(areas),species=species.Select(x=>x.Copy()).ToList()};}
        public static AchievementProgress Observe(PlayerProgressProfile profile)
        {
            // A profile with no achievement record starts from defaults. Copying keeps the
            // profile's own record unchanged.
            var observed=(profile.achievements??new AchievementProgress()).Copy();
            observed.characterLevel=Math.Max(observed.characterLevel,profile.rewards?.characterLevel??1);
            observed.feralisLevel=Math.Max(observed.feralisLevel,profile.rewards?.highestFeralisLevel??1);
            // Counts distinct mission ids whose reward was claimed. Math.Max keeps an earlier,
            // higher count if missions were later removed.
            observed.missions=Math.Max(observed.missions,profile.missions?.Where(x=>x.RewardClaimed).Select(x=>x.MissionId).Distinct().Count()??0);
            if(profile.hasWorldPosition&&!string.IsNullOrWhiteSpace(profile.worldArea)&&!observed.areas.Contains(profile.worldArea))observed.areas.Add(profile.worldArea);
            foreach(var animal in (profile.monbuds??new List<FeralisInstanceData>()).Concat(profile.feralisReserve??new List<FeralisInstanceData>()))
            {
                // Creatures with genetics not initialized, or with any invalid IV, are skipped, so
                // they add no species entry.
                if(animal==null||animal.definitionId<=0||!animal.geneticsInitialized||!FeralisStatCalculator.IsValidIv(animal.healthIv)||!FeralisStatCalculator.IsValidIv(animal.attackIv)||!FeralisStatCalculator.IsValidIv(animal.defenseIv)||!FeralisStatCalculator.IsValidIv(animal.speedIv))continue;
                var entry=observed.species.Find(x=>x.id==animal.definitionId);
                if(entry==null){entry=new AchievementSpecies{id=animal.definitionId};observed.species.Add(entry);}
                // Example: IVs 90, 80, 70 and 60 give 300, which replaces the stored quality only
                // if that quality is lower.
                var quality=animal.healthIv+animal.attackIv+animal.defenseIv+animal.speedIv;
                entry.quality=Math.Max(entry.quality,quality);
                entry.prismatic|=animal.appearance.isShiny;
                // The perfect flag needs one creature that is both shiny and at quality 400. A
                // shiny creature and a separate 400-quality creature do not set it.
                entry.prismaticPerfect|=animal.appearance.isShiny&&quality==400;
                observed.feralisLevel=Math.Max(observed.feralisLevel,animal.level);
            }
            return observed;
        }
        public long Progress(AchievementDefinition d,PlayerProgressProfile profile)
        {
            var e=species.Find(x=>x.id==d.species);
            // Picks a value by kind. Family kinds count how many listed members are owned and meet
            // the condition. DomainRewards counts inventory receipts starting with "domain:",
            // which DomainRewardTransaction writes. Any other kind gives 0.
            var value=d.kind==AchievementKind.CharacterLevel?characterLevel:d.kind==AchievementKind.FeralisLevel?feralisLevel:d.kind==AchievementKind.Species?(e!=null?1:0):d.kind==AchievementKind.Quality?(e!=null?e.quality:0):d.kind==AchievementKind.Prismatic?((e!=null&&e.prismatic)?1:0):d.kind==AchievementKind.PrismaticPerfect?((e!=null&&e.prismaticPerfect)?1:0):d.kind==AchievementKind.Family?d.members.Count(id=>species.Any(s=>s.id==id)):d.kind==AchievementKind.FamilyPerfect?d.members.Count(id=>species.Any(s=>s.id==id&&s.quality==400)):d.kind==AchievementKind.FamilyPrismatic?d.members.Count(id=>species.Any(s=>s.id==id&&s.prismatic)):d.kind==AchievementKind.FamilyPrismaticPerfect?d.members.Count(id=>species.Any(s=>s.id==id&&s.prismaticPerfect)):d.kind==AchievementKind.Conversions?conversions:d.kind==AchievementKind.Missions?missions:d.kind==AchievementKind.Visit?(areas.Contains(d.area)?1:0):d.kind==AchievementKind.DomainRewards?profile.inventory.receipts.Count(x=>x.StartsWith("domain:",StringComparison.Ordinal)):0L;
            // Capped at the target: with target 10 and 25 conversions, this returns 10.
            return Math.Min(d.target,value);
        }
    }

    public static class AchievementTransaction
    {
        public static RewardStatus Apply(PlayerProgressProfile p,AchievementCatalog catalog,AchievementAction action,string id,long revision,Action<PlayerProgressProfile> save)
        {
            if(p==null||!(p.achievements?.IsValid??false)||!(p.rewards?.IsValid()??false)||!(p.inventory?.IsValid()??false)||catalog==null||!catalog.IsValid||save==null||!Enum.IsDefined(typeof(AchievementAction),action)||action==AchievementAction.None)return RewardStatus.Invalid;
            var before=p.achievements;var beforeRewards=p.rewards;var beforeInventory=p.inventory;var beforeSaved=p.savedAtUtc;
            // The request is stale unless it carries the current revision. The MaxValue checks
            // stop the revision increments below from overflowing.
            if(revision!=before.revision||revision==long.MaxValue||beforeRewards.revision==long.MaxValue)return RewardStatus.Stale;
            // The freshly observed record is what gets saved, so newly seen levels, areas and
            // species are stored even by an Equip.
            var next=AchievementProgress.Observe(p);var rewards=beforeRewards.Copy();var inventory=beforeInventory;
            if(action==AchievementAction.Equip)
            {
                // A null or empty id unequips. A non-empty id must be claimed and must belong to a
                // catalog entry with prestige above zero.
                if(!string.IsNullOrEmpty(id)&&(!next.claims.Contains(id)||catalog.Find(id)?.prestige<=0||catalog.Find(id)==null))return RewardStatus.Locked;
                next.equipped=id??"";
            }
            else
            {
                // ClaimAll takes every unclaimed entry that has reached its target. Other actions
                // take only the entry with the given id.
                var candidates=action==AchievementAction.ClaimAll?catalog.entries.Where(d=>!next.claims.Contains(d.id)&&next.Progress(d,p)>=d.target).ToArray():catalog.entries.Where(d=>d.id==id).ToArray();
                // An unknown id for a single claim is Invalid, while ClaimAll with nothing ready
                // reports NothingAvailable.
                if(candidates.Length==0)return action==AchievementAction.ClaimAll?RewardStatus.NothingAvailable:RewardStatus.Invalid;
                foreach(var d in candidates)
                {
                    // Any early return leaves the profile untouched, because working results are
                    // only assigned to it after the loop.
                    if(next.claims.Contains(d.id))return RewardStatus.AlreadyClaimed;
                    if(next.Progress(d,p)<d.target)return RewardStatus.Locked;
                    // Rejects a grant that would overflow the gem total.
                    if(d.gems>long.MaxValue-rewards.gems)return RewardStatus.Invalid;
                    // Each claim's loot carries the receipt "achievement:" plus the entry id.
                    if(!inventory.TryGrantLoot(d.items.Select(x=>new InventoryStack{itemId=x.item.itemId,quantity=x.quantity}).ToArray(),"achievement:"+d.id,out inventory))return RewardStatus.Invalid;
                    rewards.gems+=d.gems;next.claims.Add(d.id);
                }
                // The reward revision goes up once per call, however many entries were claimed.
                rewards.revision++;
            }
            next.revision++;p.achievements=next;p.rewards=rewards;p.inventory=inventory;
            // Equip reports Unlocked and claims report Claimed.
            try{save(p);return action==AchievementAction.Equip?RewardStatus.Unlocked:RewardStatus.Claimed;}
            catch{p.achievements=before;p.rewards=beforeRewards;p.inventory=beforeInventory;p.savedAtUtc=beforeSaved;return RewardStatus.SaveFailed;}
        }
    }

    public static class DomainRewardTransaction
    {
        public static RewardStatus Apply(PlayerProgressProfile profile,DomainDefinition rules,string run,int step,System.Action<PlayerProgressProfile> save)
        {
            // The run must be a GUID in 32-digit "N" form, and the step must not be negative.
            if(profile==null||!(profile.inventory?.IsValid()??false)||!(profile.rewards?.IsValid()??false)||rules==null||!rules.IsValid||!Guid.TryParseExact(run,"N",out _)||step<0||save==null)return RewardStatus.Invalid;
            // For run R and step 3, the receipt is "domain:R:3". Finding that receipt already
            // present blocks a second grant for the same run and step.
            var receipt="domain:"+run+":"+step.ToString();
            if(profile.inventory.receipts.Contains(receipt))return RewardStatus.AlreadyClaimed;
            var r=rules.Reward(step);var scale=rules.Multiplier(step);
            // Dividing MaxValue by the scale catches overflow before multiplying. For example, 50
            // gems at scale 3 pass and become 150.
            if(r.gems>long.MaxValue/scale||profile.rewards.revision==long.MaxValue||r.items.Any(i=>i.quantity>long.MaxValue/scale))return RewardStatus.Invalid;
            var gems=r.gems*scale;
            if(profile.rewards.gems>long.MaxValue-gems)return RewardStatus.Invalid;
            var stacks=r.items.Select(i=>new InventoryStack{itemId=i.item.itemId,quantity=i.quantity*scale}).ToArray();
            // If the loot grant fails, nothing has been assigned to the profile yet.
            if(!profile.inventory.TryGrantLoot(stacks,receipt,out var next))return RewardStatus.Invalid;
            var previousInventory=profile.inventory;var previousRewards=profile.rewards;var previousSavedAt=profile.savedAtUtc;
            // The gems are added to a copy, so previousRewards stays unchanged for the rollback
            // below.
            profile.inventory=next;profile.rewards=previousRewards.Copy();profile.rewards.gems+=gems;profile.rewards.revision++;
            try{save(profile);return RewardStatus.Claimed;}
            catch{profile.inventory=previousInventory;profile.rewards=previousRewards;profile.savedAtUtc=previousSavedAt;return RewardStatus.SaveFailed;}
        }
    }
}
