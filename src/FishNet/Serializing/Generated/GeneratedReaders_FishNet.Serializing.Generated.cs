/*
 * Turns incoming network bytes back into game data objects for FishNet's serializer, one static
 * read method per type. At load, InitializeOnce registers each method with
 * GenericReader<T>.SetRead, so a generic read of that type is sent to the matching method here.
 * Each object reader creates a new value and fills its members one at a time from the shared
 * Reader, whose read position is the only state passed between calls. Nested values, enums and
 * arrays are read by calling sibling methods inline, so the sequence of reads in each method fixes
 * the byte layout that type must arrive in. Enums arrive as numeric values and are cast straight
 * to the enum type, and arrays go through Reader.ReadArrayAllocated.
 */
using FishNet.Serializing;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
namespace FishNet.Serializing.Generated
{
    /// <summary>
    /// Holds no fields. Every method takes the Reader it works on and returns a freshly built
    /// value, so a read leaves no state behind except how far the Reader has moved.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// RuntimeInitializeOnLoadMethod makes Unity call this once when the runtime loads, with no
        /// caller needed. Each SetRead line ties one type to its read method, and afterwards a
        /// generic read of that type goes through it. Inside this class the methods call each other
        /// directly, not through GenericReader, so nesting does not depend on the order of these
        /// lines. A type that is not registered here has no entry in GenericReader from this class.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Enum types are registered on their own as well as being read inside their parent
            // objects, so an enum value can also be read as a standalone message value.
            GenericReader<global::SelroFen.UI.ChatRequest>.SetRead(ReadChatRequest);
            GenericReader<global::SelroFen.UI.ChatDelivery>.SetRead(ReadChatDelivery);
            GenericReader<global::SelroFen.UI.ChatMessageType>.SetRead(ReadChatMessageType);
            GenericReader<global::SelroFen.Progression.PlayerProgressSnapshot>.SetRead(ReadPlayerProgressSnapshot);
            GenericReader<global::SelroFen.Progression.MonbudRosterSnapshot>.SetRead(ReadMonbudRosterSnapshot);
            GenericReader<global::SelroFen.Progression.MonbudRosterMemberSnapshot>.SetRead(ReadMonbudRosterMemberSnapshot);
            GenericReader<global::SelroFen.Feralis.FeralisPersonalityType>.SetRead(ReadFeralisPersonalityType);
            GenericReader<global::SelroFen.Feralis.FeralisAppearanceData>.SetRead(ReadFeralisAppearanceData);
            // Array types get their own registration next to their element type. The element type,
            // MonbudRosterMemberSnapshot, is registered just above, and the array is read through
            // ReadArrayAllocated of that element type.
            GenericReader<global::SelroFen.Progression.MonbudRosterMemberSnapshot[]>.SetRead(ReadMonbudRosterMemberSnapshotArray);
            GenericReader<global::SelroFen.Missions.MissionSnapshot>.SetRead(ReadMissionSnapshot);
            GenericReader<global::SelroFen.Missions.MissionCategory>.SetRead(ReadMissionCategory);
            GenericReader<global::SelroFen.Missions.MissionObjectiveType>.SetRead(ReadMissionObjectiveType);
            GenericReader<global::SelroFen.Missions.MissionEnemyVariant>.SetRead(ReadMissionEnemyVariant);
            GenericReader<global::SelroFen.Missions.MissionRemoved>.SetRead(ReadMissionRemoved);
            GenericReader<global::SelroFen.Items.ChestLootResult>.SetRead(ReadChestLootResult);
            GenericReader<global::SelroFen.Items.InventoryEntrySnapshot>.SetRead(ReadInventoryEntrySnapshot);
            GenericReader<global::SelroFen.Items.InventoryEntrySnapshot[]>.SetRead(ReadInventoryEntrySnapshotArray);
            GenericReader<global::SelroFen.Items.InventoryPageSnapshot>.SetRead(ReadInventoryPageSnapshot);
            GenericReader<global::SelroFen.Items.WorldItemClaimsSnapshot>.SetRead(ReadWorldItemClaimsSnapshot);
            GenericReader<global::SelroFen.Items.WorldItemClaimState>.SetRead(ReadWorldItemClaimState);
            GenericReader<global::SelroFen.Items.WorldItemClaimState[]>.SetRead(ReadWorldItemClaimStateArray);
            GenericReader<global::SelroFen.Auth.GameAuthRequest>.SetRead(ReadGameAuthRequest);
            GenericReader<global::SelroFen.Auth.GameAuthResponse>.SetRead(ReadGameAuthResponse);
            GenericReader<global::SelroFen.Auth.LocalIdentityChallenge>.SetRead(ReadLocalIdentityChallenge);
            GenericReader<global::SelroFen.Auth.LocalIdentityProof>.SetRead(ReadLocalIdentityProof);
            GenericReader<global::SelroFen.Progression.AchievementAction>.SetRead(ReadAchievementAction);
            GenericReader<global::SelroFen.Progression.AchievementSnapshot>.SetRead(ReadAchievementSnapshot);
            GenericReader<global::SelroFen.Progression.RewardStatus>.SetRead(ReadRewardStatus);
            GenericReader<global::SelroFen.Progression.AchievementEntrySnapshot>.SetRead(ReadAchievementEntrySnapshot);
            GenericReader<global::SelroFen.Progression.AchievementEntrySnapshot[]>.SetRead(ReadAchievementEntrySnapshotArray);
            GenericReader<global::SelroFen.Progression.FeralisReservePage>.SetRead(ReadFeralisReservePage);
            GenericReader<global::SelroFen.Progression.FeralisConversionStatus>.SetRead(ReadFeralisConversionStatus);
            // Arrays of plain int, bool and string are registered here too, because
            // ReadFeralisReservePage, ReadChallengeSnapshot, ReadDomainSnapshot and
            // ReadTamerResponse read members of these array types.
            GenericReader<int[]>.SetRead(ReadInt32Array);
            GenericReader<global::SelroFen.Challenges.ChallengeAction>.SetRead(ReadChallengeAction);
            GenericReader<global::SelroFen.Challenges.ChallengeSnapshot>.SetRead(ReadChallengeSnapshot);
            GenericReader<global::SelroFen.Challenges.ChallengeStatus>.SetRead(ReadChallengeStatus);
            GenericReader<bool[]>.SetRead(ReadBooleanArray);
            GenericReader<global::SelroFen.Gameplay.DomainSnapshot>.SetRead(ReadDomainSnapshot);
            GenericReader<global::SelroFen.Gameplay.DomainCombatantInfo>.SetRead(ReadDomainCombatantInfo);
            GenericReader<string[]>.SetRead(ReadStringArray);
            GenericReader<global::SelroFen.Gameplay.DomainPhase>.SetRead(ReadDomainPhase);
            GenericReader<global::SelroFen.Gameplay.DomainRole>.SetRead(ReadDomainRole);
            GenericReader<global::SelroFen.Gameplay.PlayerPublicInfo>.SetRead(ReadPlayerPublicInfo);
            GenericReader<global::SelroFen.Gameplay.PlayerDuelSnapshot>.SetRead(ReadPlayerDuelSnapshot);
            GenericReader<global::SelroFen.Gameplay.PlayerDuelPhase>.SetRead(ReadPlayerDuelPhase);
            GenericReader<global::SelroFen.Gameplay.PlayerDuelResult>.SetRead(ReadPlayerDuelResult);
            GenericReader<global::SelroFen.Progression.FeralisManagerAction>.SetRead(ReadFeralisManagerAction);
            GenericReader<global::SelroFen.Progression.FeralisManagerPage>.SetRead(ReadFeralisManagerPage);
            GenericReader<global::SelroFen.Progression.FeralisManagerEntry>.SetRead(ReadFeralisManagerEntry);
            GenericReader<global::SelroFen.Progression.FeralisManagerEntry[]>.SetRead(ReadFeralisManagerEntryArray);
            GenericReader<global::SelroFen.Progression.FeralisManagerStatus>.SetRead(ReadFeralisManagerStatus);
            GenericReader<global::SelroFen.Trading.MarketAction>.SetRead(ReadMarketAction);
            GenericReader<global::SelroFen.Trading.MarketSnapshot>.SetRead(ReadMarketSnapshot);
            GenericReader<global::SelroFen.Trading.MarketStatus>.SetRead(ReadMarketStatus);
            GenericReader<global::SelroFen.Trading.MarketRow>.SetRead(ReadMarketRow);
            GenericReader<global::SelroFen.Trading.MarketRow[]>.SetRead(ReadMarketRowArray);
            GenericReader<global::SelroFen.Progression.NotificationSummary>.SetRead(ReadNotificationSummary);
            GenericReader<global::SelroFen.Progression.RewardTrack>.SetRead(ReadRewardTrack);
            GenericReader<global::SelroFen.Progression.RewardAction>.SetRead(ReadRewardAction);
            GenericReader<global::SelroFen.Progression.RewardPageSnapshot>.SetRead(ReadRewardPageSnapshot);
            GenericReader<global::SelroFen.Progression.RewardEntrySnapshot>.SetRead(ReadRewardEntrySnapshot);
            GenericReader<global::SelroFen.Progression.RewardEntrySnapshot[]>.SetRead(ReadRewardEntrySnapshotArray);
            GenericReader<global::SelroFen.Social.SocialAction>.SetRead(ReadSocialAction);
            GenericReader<global::SelroFen.Social.SocialSnapshot>.SetRead(ReadSocialSnapshot);
            GenericReader<global::SelroFen.Social.SocialStatus>.SetRead(ReadSocialStatus);
            GenericReader<global::SelroFen.Social.SocialRow>.SetRead(ReadSocialRow);
            GenericReader<global::SelroFen.Social.SocialRelation>.SetRead(ReadSocialRelation);
            GenericReader<global::SelroFen.Social.SocialRow[]>.SetRead(ReadSocialRowArray);
            GenericReader<global::SelroFen.Social.SocialChat>.SetRead(ReadSocialChat);
            GenericReader<global::SelroFen.Visuals.TamerAppearance>.SetRead(ReadTamerAppearance);
            GenericReader<global::SelroFen.Progression.TamerResponse>.SetRead(ReadTamerResponse);
            GenericReader<global::SelroFen.Progression.TamerSaveStatus>.SetRead(ReadTamerSaveStatus);
            GenericReader<global::SelroFen.Gameplay.FeralisCompanionOrder>.SetRead(ReadFeralisCompanionOrder);
            GenericReader<global::SelroFen.Enemies.EnemyTemperament>.SetRead(ReadEnemyTemperament);
            // The last registration covers the enemy lifecycle enum. A type added to this class
            // needs its own line in this list before generic reads of it resolve here.
            GenericReader<global::SelroFen.Enemies.EnemyLifecyclePhase>.SetRead(ReadEnemyLifecyclePhase);
        }
        
        /// <summary>
        /// Reads a single string from the Reader into Message and moves the read position past that
        /// string. No other member is read here.
        /// </summary>
        public static global::SelroFen.UI.ChatRequest ReadChatRequest(Reader reader)
        {
            global::SelroFen.UI.ChatRequest result = new global::SelroFen.UI.ChatRequest();
            result.Message = reader.ReadStringAllocated();
            return result;
        }
        
        /// <summary>
        /// Reads in a fixed order: one byte for Type, then the Message string, then Conversation as
        /// an int. For example, a stream holding byte 1, then a string, then an int yields Type
        /// cast from 1, then that string, then that int. Swapping any two of these reads would read
        /// every member after the swap from the wrong bytes.
        /// </summary>
        public static global::SelroFen.UI.ChatDelivery ReadChatDelivery(Reader reader)
        {
            global::SelroFen.UI.ChatDelivery result = new global::SelroFen.UI.ChatDelivery();
            result.Type = ReadChatMessageType(reader);
            result.Message = reader.ReadStringAllocated();
            result.Conversation = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// Reads one unpacked byte and casts it to the enum, so only underlying values 0 to 255 can
        /// arrive. The cast does not check the value, so a byte with no named member still becomes
        /// an enum holding that number.
        /// </summary>
        public static global::SelroFen.UI.ChatMessageType ReadChatMessageType(Reader reader)
        {
            return (global::SelroFen.UI.ChatMessageType)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads Level as an int, then CurrentExperience, RequiredExperience and LifetimeExperience
        /// as three longs. The three experience values use the 64-bit read, so values beyond the
        /// int range arrive intact.
        /// </summary>
        public static global::SelroFen.Progression.PlayerProgressSnapshot ReadPlayerProgressSnapshot(Reader reader)
        {
            global::SelroFen.Progression.PlayerProgressSnapshot result = new global::SelroFen.Progression.PlayerProgressSnapshot();
            result.Level = reader.ReadInt32();
            result.CurrentExperience = reader.ReadInt64();
            result.RequiredExperience = reader.ReadInt64();
            result.LifetimeExperience = reader.ReadInt64();
            return result;
        }

        /// <summary>
        /// Members is read first, so the whole member array, with its length and every member
        /// record, comes before ActiveIndex, MaximumSlots and UnlockedSlots in the stream. Nothing
        /// here checks ActiveIndex against the length of Members.
        /// </summary>
        public static global::SelroFen.Progression.MonbudRosterSnapshot ReadMonbudRosterSnapshot(Reader reader)
        {
            global::SelroFen.Progression.MonbudRosterSnapshot result = new global::SelroFen.Progression.MonbudRosterSnapshot();
            result.Members = ReadMonbudRosterMemberSnapshotArray(reader);
            result.ActiveIndex = reader.ReadInt32();
            result.MaximumSlots = reader.ReadInt32();
            result.UnlockedSlots = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// Reads 17 members in this order, with the personality enum and the appearance data read
        /// inline by their own methods. The same method is reused for array elements, for
        /// ReadFeralisReservePage.Created and for ReadFeralisManagerEntry.Member, so a change to
        /// this sequence changes the layout in all of those places.
        /// </summary>
        public static global::SelroFen.Progression.MonbudRosterMemberSnapshot ReadMonbudRosterMemberSnapshot(Reader reader)
        {
            global::SelroFen.Progression.MonbudRosterMemberSnapshot result = new global::SelroFen.Progression.MonbudRosterMemberSnapshot();
            result.InstanceId = reader.ReadStringAllocated();
            result.DefinitionId = reader.ReadInt32();
            result.Nickname = reader.ReadStringAllocated();
            result.Level = reader.ReadInt32();
            // The two experience members use 64-bit reads, unlike the health and stat members
            // around them, which use 32-bit reads.
            result.CurrentExperience = reader.ReadInt64();
            result.RequiredExperience = reader.ReadInt64();
            result.CurrentHealth = reader.ReadInt32();
            result.MaximumHealth = reader.ReadInt32();
            result.Attack = reader.ReadInt32();
            result.Defense = reader.ReadInt32();
            result.Speed = reader.ReadInt32();
            // The personality is a single byte placed between Speed and HealthIv. Moving this read
            // would shift all four IV reads and the appearance read that follow it.
            result.Personality = ReadFeralisPersonalityType(reader);
            result.HealthIv = reader.ReadInt32();
            result.AttackIv = reader.ReadInt32();
            result.DefenseIv = reader.ReadInt32();
            result.SpeedIv = reader.ReadInt32();
            // Appearance is read last. It adds one bool and three floats to the end of each member
            // record.
            result.Appearance = ReadFeralisAppearanceData(reader);
            return result;
        }

        public static global::SelroFen.Feralis.FeralisPersonalityType ReadFeralisPersonalityType(Reader reader)
        {
            return (global::SelroFen.Feralis.FeralisPersonalityType)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads isShiny as a bool, then hueShift, saturation and brightness as three floats, in
        /// that order. Nothing here checks the float values against any range.
        /// </summary>
        public static global::SelroFen.Feralis.FeralisAppearanceData ReadFeralisAppearanceData(Reader reader)
        {
            global::SelroFen.Feralis.FeralisAppearanceData result = new global::SelroFen.Feralis.FeralisAppearanceData();
            result.isShiny = reader.ReadBoolean();
            result.hueShift = reader.ReadSingle();
            result.saturation = reader.ReadSingle();
            result.brightness = reader.ReadSingle();
            return result;
        }

        /// <summary>
        /// Hands the whole array to ReadArrayAllocated for the element type. The element reader is
        /// the ReadMonbudRosterMemberSnapshot method registered in InitializeOnce.
        /// </summary>
        public static global::SelroFen.Progression.MonbudRosterMemberSnapshot[] ReadMonbudRosterMemberSnapshotArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Progression.MonbudRosterMemberSnapshot>();
        }

        /// <summary>
        /// Reads four strings, four ints, two bools and three single-byte enums, mixed in a fixed
        /// order. ObjectiveType and DefeatVariant come after the two bools, and TargetId is read
        /// between them.
        /// </summary>
        public static global::SelroFen.Missions.MissionSnapshot ReadMissionSnapshot(Reader reader)
        {
            global::SelroFen.Missions.MissionSnapshot result = new global::SelroFen.Missions.MissionSnapshot();
            result.MissionId = reader.ReadStringAllocated();
            result.DisplayName = reader.ReadStringAllocated();
            // Category is read between DisplayName and ObjectiveDescription, so it is one byte
            // sitting between two strings.
            result.Category = ReadMissionCategory(reader);
            result.ObjectiveDescription = reader.ReadStringAllocated();
            result.ObjectiveIndex = reader.ReadInt32();
            result.ObjectiveCount = reader.ReadInt32();
            result.Progress = reader.ReadInt32();
            result.RequiredAmount = reader.ReadInt32();
            result.Completed = reader.ReadBoolean();
            result.RewardClaimed = reader.ReadBoolean();
            // Each of the two enum reads here takes one byte, which leaves TargetId between them.
            result.ObjectiveType = ReadMissionObjectiveType(reader);
            result.TargetId = reader.ReadStringAllocated();
            result.DefeatVariant = ReadMissionEnemyVariant(reader);
            return result;
        }

        /// <summary>
        /// Reads one unpacked byte and casts it to the enum without checking the value, the same as
        /// the other byte-backed enum readers.
        /// </summary>
        public static global::SelroFen.Missions.MissionCategory ReadMissionCategory(Reader reader)
        {
            return (global::SelroFen.Missions.MissionCategory)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the enum. The cast does not limit the value to named
        /// members.
        /// </summary>
        public static global::SelroFen.Missions.MissionObjectiveType ReadMissionObjectiveType(Reader reader)
        {
            return (global::SelroFen.Missions.MissionObjectiveType)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the enum. It is read only at the end of
        /// ReadMissionSnapshot and when this type is read on its own.
        /// </summary>
        public static global::SelroFen.Missions.MissionEnemyVariant ReadMissionEnemyVariant(Reader reader)
        {
            return (global::SelroFen.Missions.MissionEnemyVariant)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Carries only MissionId, read as one string.
        /// </summary>
        public static global::SelroFen.Missions.MissionRemoved ReadMissionRemoved(Reader reader)
        {
            global::SelroFen.Missions.MissionRemoved result = new global::SelroFen.Missions.MissionRemoved();
            result.MissionId = reader.ReadStringAllocated();
            return result;
        }

        /// <summary>
        /// Reads the Receipt string, then the entry array through ReadInventoryEntrySnapshotArray,
        /// whose length comes first in the stream.
        /// </summary>
        public static global::SelroFen.Items.ChestLootResult ReadChestLootResult(Reader reader)
        {
            global::SelroFen.Items.ChestLootResult result = new global::SelroFen.Items.ChestLootResult();
            result.Receipt = reader.ReadStringAllocated();
            result.Entries = ReadInventoryEntrySnapshotArray(reader);
            return result;
        }

        /// <summary>
        /// Reads ItemId as a string and Quantity as a 64-bit value. This element reader is used by
        /// both ChestLootResult and InventoryPageSnapshot.
        /// </summary>
        public static global::SelroFen.Items.InventoryEntrySnapshot ReadInventoryEntrySnapshot(Reader reader)
        {
            global::SelroFen.Items.InventoryEntrySnapshot result = new global::SelroFen.Items.InventoryEntrySnapshot();
            result.ItemId = reader.ReadStringAllocated();
            result.Quantity = reader.ReadInt64();
            return result;
        }

        /// <summary>
        /// Reads an array whose elements each go through ReadInventoryEntrySnapshot, the reader
        /// registered for that element type.
        /// </summary>
        public static global::SelroFen.Items.InventoryEntrySnapshot[] ReadInventoryEntrySnapshotArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Items.InventoryEntrySnapshot>();
        }

        /// <summary>
        /// Reads TransferId, Revision as a long, then Page and PageCount as ints, with the Entries
        /// array last. Nothing here checks Page against PageCount.
        /// </summary>
        public static global::SelroFen.Items.InventoryPageSnapshot ReadInventoryPageSnapshot(Reader reader)
        {
            global::SelroFen.Items.InventoryPageSnapshot result = new global::SelroFen.Items.InventoryPageSnapshot();
            result.TransferId = reader.ReadStringAllocated();
            result.Revision = reader.ReadInt64();
            result.Page = reader.ReadInt32();
            result.PageCount = reader.ReadInt32();
            result.Entries = ReadInventoryEntrySnapshotArray(reader);
            return result;
        }

        /// <summary>
        /// Reads Area, Channel, then ServerUtcMilliseconds as a long, then the claim array. The
        /// server time comes before the entries, so each entry's timestamps can be compared with it
        /// once the read is done.
        /// </summary>
        public static global::SelroFen.Items.WorldItemClaimsSnapshot ReadWorldItemClaimsSnapshot(Reader reader)
        {
            global::SelroFen.Items.WorldItemClaimsSnapshot result = new global::SelroFen.Items.WorldItemClaimsSnapshot();
            result.Area = reader.ReadStringAllocated();
            result.Channel = reader.ReadInt32();
            result.ServerUtcMilliseconds = reader.ReadInt64();
            result.Entries = ReadWorldItemClaimStateArray(reader);
            return result;
        }

        /// <summary>
        /// Reads SpawnId, then three longs: Generation, CollectedAtUtcMilliseconds and
        /// RespawnAtUtcMilliseconds. The 64-bit reads keep millisecond timestamps whole, since they
        /// are far larger than the int range.
        /// </summary>
        public static global::SelroFen.Items.WorldItemClaimState ReadWorldItemClaimState(Reader reader)
        {
            global::SelroFen.Items.WorldItemClaimState result = new global::SelroFen.Items.WorldItemClaimState();
            result.SpawnId = reader.ReadStringAllocated();
            result.Generation = reader.ReadInt64();
            result.CollectedAtUtcMilliseconds = reader.ReadInt64();
            result.RespawnAtUtcMilliseconds = reader.ReadInt64();
            return result;
        }

        /// <summary>
        /// Reads an array of claim states through ReadArrayAllocated. Each element is read with
        /// ReadWorldItemClaimState.
        /// </summary>
        public static global::SelroFen.Items.WorldItemClaimState[] ReadWorldItemClaimStateArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Items.WorldItemClaimState>();
        }

        /// <summary>
        /// Reads only the Token string.
        /// </summary>
        public static global::SelroFen.Auth.GameAuthRequest ReadGameAuthRequest(Reader reader)
        {
            global::SelroFen.Auth.GameAuthRequest result = new global::SelroFen.Auth.GameAuthRequest();
            result.Token = reader.ReadStringAllocated();
            return result;
        }

        /// <summary>
        /// Reads Success as a bool first, then Message as a string. This is the reverse of
        /// ChatDelivery's pattern of a leading enum byte, so the two layouts differ.
        /// </summary>
        public static global::SelroFen.Auth.GameAuthResponse ReadGameAuthResponse(Reader reader)
        {
            global::SelroFen.Auth.GameAuthResponse result = new global::SelroFen.Auth.GameAuthResponse();
            result.Success = reader.ReadBoolean();
            result.Message = reader.ReadStringAllocated();
            return result;
        }

        /// <summary>
        /// Reads only the Nonce string.
        /// </summary>
        public static global::SelroFen.Auth.LocalIdentityChallenge ReadLocalIdentityChallenge(Reader reader)
        {
            global::SelroFen.Auth.LocalIdentityChallenge result = new global::SelroFen.Auth.LocalIdentityChallenge();
            result.Nonce = reader.ReadStringAllocated();
            return result;
        }

        /// <summary>
        /// Reads Version as an int, then Modulus, Exponent, Name and Signature as four strings in
        /// that order. All four are strings, so nothing here checks their content or length beyond
        /// what the string read itself does.
        /// </summary>
        public static global::SelroFen.Auth.LocalIdentityProof ReadLocalIdentityProof(Reader reader)
        {
            global::SelroFen.Auth.LocalIdentityProof result = new global::SelroFen.Auth.LocalIdentityProof();
            result.Version = reader.ReadInt32();
            result.Modulus = reader.ReadStringAllocated();
            result.Exponent = reader.ReadStringAllocated();
            result.Name = reader.ReadStringAllocated();
            result.Signature = reader.ReadStringAllocated();
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the action enum.
        /// </summary>
        public static global::SelroFen.Progression.AchievementAction ReadAchievementAction(Reader reader)
        {
            return (global::SelroFen.Progression.AchievementAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads three ints, the Revision long, two strings, a RewardStatus byte and then the entry
        /// array. The status uses the same RewardStatus reader as RewardPageSnapshot, so both share
        /// one enum type on the wire.
        /// </summary>
        public static global::SelroFen.Progression.AchievementSnapshot ReadAchievementSnapshot(Reader reader)
        {
            global::SelroFen.Progression.AchievementSnapshot result = new global::SelroFen.Progression.AchievementSnapshot();
            result.RequestId = reader.ReadInt32();
            result.Completed = reader.ReadInt32();
            result.Available = reader.ReadInt32();
            result.Revision = reader.ReadInt64();
            result.Equipped = reader.ReadStringAllocated();
            result.Username = reader.ReadStringAllocated();
            // Status is read through ReadRewardStatus rather than its own achievement enum, so it
            // is cast to the RewardStatus type.
            result.Status = ReadRewardStatus(reader);
            result.Entries = ReadAchievementEntrySnapshotArray(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to RewardStatus. It is shared by the achievement and reward
        /// page readers.
        /// </summary>
        public static global::SelroFen.Progression.RewardStatus ReadRewardStatus(Reader reader)
        {
            return (global::SelroFen.Progression.RewardStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads Id as a string, Progress as a 64-bit value, then Claimed as a bool.
        /// </summary>
        public static global::SelroFen.Progression.AchievementEntrySnapshot ReadAchievementEntrySnapshot(Reader reader)
        {
            global::SelroFen.Progression.AchievementEntrySnapshot result = new global::SelroFen.Progression.AchievementEntrySnapshot();
            result.Id = reader.ReadStringAllocated();
            result.Progress = reader.ReadInt64();
            result.Claimed = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads an array of achievement entries, each read with ReadAchievementEntrySnapshot.
        /// </summary>
        public static global::SelroFen.Progression.AchievementEntrySnapshot[] ReadAchievementEntrySnapshotArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Progression.AchievementEntrySnapshot>();
        }

        /// <summary>
        /// Reads NpcId, four ints, the Revision long and a status byte, then the Members array, a
        /// single Created member and an int array of AvailableDefinitions. Created is read as a
        /// full member record with no flag in front of it, so this layout always carries one
        /// complete record at that point.
        /// </summary>
        public static global::SelroFen.Progression.FeralisReservePage ReadFeralisReservePage(Reader reader)
        {
            global::SelroFen.Progression.FeralisReservePage result = new global::SelroFen.Progression.FeralisReservePage();
            result.NpcId = reader.ReadStringAllocated();
            result.RequestId = reader.ReadInt32();
            result.Page = reader.ReadInt32();
            result.TotalCount = reader.ReadInt32();
            result.Capacity = reader.ReadInt32();
            result.Revision = reader.ReadInt64();
            result.Status = ReadFeralisConversionStatus(reader);
            result.Members = ReadMonbudRosterMemberSnapshotArray(reader);
            // Created is read straight after the Members array through the single-member reader,
            // which adds 17 more reads to the stream.
            result.Created = ReadMonbudRosterMemberSnapshot(reader);
            // AvailableDefinitions is the last read and uses the plain int array reader, which has
            // its own length.
            result.AvailableDefinitions = ReadInt32Array(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the conversion status enum.
        /// </summary>
        public static global::SelroFen.Progression.FeralisConversionStatus ReadFeralisConversionStatus(Reader reader)
        {
            return (global::SelroFen.Progression.FeralisConversionStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads an int array through ReadArrayAllocated. It is used for AvailableDefinitions,
        /// Visible and PuzzleChoices.
        /// </summary>
        public static int[] ReadInt32Array(Reader reader)
        {
            return reader.ReadArrayAllocated<int>();
        }

        /// <summary>
        /// Reads one byte and casts it to the challenge action enum.
        /// </summary>
        public static global::SelroFen.Challenges.ChallengeAction ReadChallengeAction(Reader reader)
        {
            return (global::SelroFen.Challenges.ChallengeAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads six ints, the Token string, a status byte, a float, an int array, a bool array,
        /// then one int, another int array, three ints and a final float. Visible, Matched and
        /// PuzzleChoices each carry their own length, so their sizes are set by the stream and are
        /// not tied to Pairs or to each other here.
        /// </summary>
        public static global::SelroFen.Challenges.ChallengeSnapshot ReadChallengeSnapshot(Reader reader)
        {
            global::SelroFen.Challenges.ChallengeSnapshot result = new global::SelroFen.Challenges.ChallengeSnapshot();
            result.Request = reader.ReadInt32();
            // Revision is read as a 32-bit int here, while the other snapshot readers in this
            // class read their Revision as a 64-bit long.
            result.Revision = reader.ReadInt32();
            result.Turns = reader.ReadInt32();
            result.MaxTurns = reader.ReadInt32();
            result.Found = reader.ReadInt32();
            result.Pairs = reader.ReadInt32();
            result.Token = reader.ReadStringAllocated();
            result.Status = ReadChallengeStatus(reader);
            result.SecondsLeft = reader.ReadSingle();
            result.Visible = ReadInt32Array(reader);
            // Matched is read through ReadBooleanArray right after the Visible int array, and it
            // has its own length.
            result.Matched = ReadBooleanArray(reader);
            result.OpponentScore = reader.ReadInt32();
            result.PuzzleChoices = ReadInt32Array(reader);
            result.PuzzleTarget = reader.ReadInt32();
            result.PuzzleProgress = reader.ReadInt32();
            result.PuzzleFeedback = reader.ReadInt32();
            result.PuzzlePhaseSeconds = reader.ReadSingle();
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the challenge status enum.
        /// </summary>
        public static global::SelroFen.Challenges.ChallengeStatus ReadChallengeStatus(Reader reader)
        {
            return (global::SelroFen.Challenges.ChallengeStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads a bool array through ReadArrayAllocated. ChallengeSnapshot.Matched is the only
        /// member read with it here.
        /// </summary>
        public static bool[] ReadBooleanArray(Reader reader)
        {
            return reader.ReadArrayAllocated<bool>();
        }

        /// <summary>
        /// Reads two combatant records first, then six strings, a string array, 12 ints, four
        /// floats, two Vector3 values, three bools and two enum bytes. Phase and Role come last, so
        /// they are read only after everything else has been read correctly.
        /// </summary>
        public static global::SelroFen.Gameplay.DomainSnapshot ReadDomainSnapshot(Reader reader)
        {
            global::SelroFen.Gameplay.DomainSnapshot result = new global::SelroFen.Gameplay.DomainSnapshot();
            result.DefenderInfo = ReadDomainCombatantInfo(reader);
            // The same combatant reader runs twice in a row, once for the defender and once for
            // the opponent, so the defender record must come first in the stream.
            result.OpponentInfo = ReadDomainCombatantInfo(reader);
            result.Id = reader.ReadStringAllocated();
            result.Area = reader.ReadStringAllocated();
            result.Defender = reader.ReadStringAllocated();
            result.Opponent = reader.ReadStringAllocated();
            result.Notice = reader.ReadStringAllocated();
            result.RunId = reader.ReadStringAllocated();
            // Queue is a string array with its own length. QueuePosition is read separately
            // further down as an int, and nothing here checks it against the length of Queue.
            result.Queue = ReadStringArray(reader);
            result.Channel = reader.ReadInt32();
            result.Wins = reader.ReadInt32();
            result.RewardStep = reader.ReadInt32();
            result.NpcLevel = reader.ReadInt32();
            result.NpcSpecies = reader.ReadInt32();
            result.NpcRound = reader.ReadInt32();
            result.NpcAttackSequence = reader.ReadInt32();
            result.QueuePosition = reader.ReadInt32();
            result.DefenderHealth = reader.ReadInt32();
            result.DefenderMax = reader.ReadInt32();
            result.OpponentHealth = reader.ReadInt32();
            result.OpponentMax = reader.ReadInt32();
            result.HeldSeconds = reader.ReadSingle();
            result.PhaseSeconds = reader.ReadSingle();
            result.SkillCooldown = reader.ReadSingle();
            result.NpcAttackDuration = reader.ReadSingle();
            // NpcPosition and NpcFacing are read as Unity Vector3 values through the Reader's own
            // Vector3 read.
            result.NpcPosition = reader.ReadVector3();
            result.NpcFacing = reader.ReadVector3();
            result.NpcMoving = reader.ReadBoolean();
            result.HasNpc = reader.ReadBoolean();
            result.NpcUsedSkill = reader.ReadBoolean();
            result.Phase = ReadDomainPhase(reader);
            result.Role = ReadDomainRole(reader);
            return result;
        }

        /// <summary>
        /// Reads CharacterId as a string, then six ints: TrainerLevel, Species, Level, Attack,
        /// Defense and Speed.
        /// </summary>
        public static global::SelroFen.Gameplay.DomainCombatantInfo ReadDomainCombatantInfo(Reader reader)
        {
            global::SelroFen.Gameplay.DomainCombatantInfo result = new global::SelroFen.Gameplay.DomainCombatantInfo();
            result.CharacterId = reader.ReadStringAllocated();
            result.TrainerLevel = reader.ReadInt32();
            result.Species = reader.ReadInt32();
            result.Level = reader.ReadInt32();
            result.Attack = reader.ReadInt32();
            result.Defense = reader.ReadInt32();
            result.Speed = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// Reads a string array through ReadArrayAllocated. It is used for DomainSnapshot.Queue and
        /// TamerResponse.owned.
        /// </summary>
        public static string[] ReadStringArray(Reader reader)
        {
            return reader.ReadArrayAllocated<string>();
        }

        /// <summary>
        /// Reads one byte and casts it to the domain phase enum.
        /// </summary>
        public static global::SelroFen.Gameplay.DomainPhase ReadDomainPhase(Reader reader)
        {
            return (global::SelroFen.Gameplay.DomainPhase)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the domain role enum.
        /// </summary>
        public static global::SelroFen.Gameplay.DomainRole ReadDomainRole(Reader reader)
        {
            return (global::SelroFen.Gameplay.DomainRole)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads four strings, then six ints, then Duelling as a bool. All strings come first, so
        /// the string reads set where the int reads begin.
        /// </summary>
        public static global::SelroFen.Gameplay.PlayerPublicInfo ReadPlayerPublicInfo(Reader reader)
        {
            global::SelroFen.Gameplay.PlayerPublicInfo result = new global::SelroFen.Gameplay.PlayerPublicInfo();
            result.Username = reader.ReadStringAllocated();
            result.CharacterId = reader.ReadStringAllocated();
            result.Area = reader.ReadStringAllocated();
            result.AchievementTitle = reader.ReadStringAllocated();
            result.Channel = reader.ReadInt32();
            result.Level = reader.ReadInt32();
            result.DefinitionId = reader.ReadInt32();
            result.FeralisLevel = reader.ReadInt32();
            result.Health = reader.ReadInt32();
            result.MaximumHealth = reader.ReadInt32();
            result.Duelling = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads two strings, then five ints, two floats and two enum bytes, in that order. Phase
        /// comes before Result.
        /// </summary>
        public static global::SelroFen.Gameplay.PlayerDuelSnapshot ReadPlayerDuelSnapshot(Reader reader)
        {
            global::SelroFen.Gameplay.PlayerDuelSnapshot result = new global::SelroFen.Gameplay.PlayerDuelSnapshot();
            result.InvitationId = reader.ReadStringAllocated();
            result.OpponentName = reader.ReadStringAllocated();
            result.OpponentObjectId = reader.ReadInt32();
            result.Health = reader.ReadInt32();
            result.MaximumHealth = reader.ReadInt32();
            result.OpponentHealth = reader.ReadInt32();
            result.OpponentMaximumHealth = reader.ReadInt32();
            result.RemainingSeconds = reader.ReadSingle();
            result.SkillCooldown = reader.ReadSingle();
            result.Phase = ReadPlayerDuelPhase(reader);
            result.Result = ReadPlayerDuelResult(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the duel phase enum.
        /// </summary>
        public static global::SelroFen.Gameplay.PlayerDuelPhase ReadPlayerDuelPhase(Reader reader)
        {
            return (global::SelroFen.Gameplay.PlayerDuelPhase)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the duel result enum.
        /// </summary>
        public static global::SelroFen.Gameplay.PlayerDuelResult ReadPlayerDuelResult(Reader reader)
        {
            return (global::SelroFen.Gameplay.PlayerDuelResult)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the manager action enum.
        /// </summary>
        public static global::SelroFen.Progression.FeralisManagerAction ReadFeralisManagerAction(Reader reader)
        {
            return (global::SelroFen.Progression.FeralisManagerAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads three ints and the Revision long, then the entry array, then the status byte last.
        /// This differs from the other page readers here, which read their status before their
        /// array.
        /// </summary>
        public static global::SelroFen.Progression.FeralisManagerPage ReadFeralisManagerPage(Reader reader)
        {
            global::SelroFen.Progression.FeralisManagerPage result = new global::SelroFen.Progression.FeralisManagerPage();
            result.RequestId = reader.ReadInt32();
            result.Page = reader.ReadInt32();
            result.Total = reader.ReadInt32();
            result.Revision = reader.ReadInt64();
            result.Entries = ReadFeralisManagerEntryArray(reader);
            result.Status = ReadFeralisManagerStatus(reader);
            return result;
        }

        /// <summary>
        /// Each entry is a full roster member record followed by two bools, Favorite and IsActive.
        /// The 17-member layout is nested inside every element of the manager entry array.
        /// </summary>
        public static global::SelroFen.Progression.FeralisManagerEntry ReadFeralisManagerEntry(Reader reader)
        {
            global::SelroFen.Progression.FeralisManagerEntry result = new global::SelroFen.Progression.FeralisManagerEntry();
            result.Member = ReadMonbudRosterMemberSnapshot(reader);
            result.Favorite = reader.ReadBoolean();
            result.IsActive = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads an array of manager entries, each read with ReadFeralisManagerEntry.
        /// </summary>
        public static global::SelroFen.Progression.FeralisManagerEntry[] ReadFeralisManagerEntryArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Progression.FeralisManagerEntry>();
        }

        /// <summary>
        /// Reads one byte and casts it to the manager status enum.
        /// </summary>
        public static global::SelroFen.Progression.FeralisManagerStatus ReadFeralisManagerStatus(Reader reader)
        {
            return (global::SelroFen.Progression.FeralisManagerStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the market action enum.
        /// </summary>
        public static global::SelroFen.Trading.MarketAction ReadMarketAction(Reader reader)
        {
            return (global::SelroFen.Trading.MarketAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads three ints and the NpcId string, a status byte and a Mine bool, then three longs,
        /// and the row array last. Gems and the two revisions are read as 64-bit values.
        /// </summary>
        public static global::SelroFen.Trading.MarketSnapshot ReadMarketSnapshot(Reader reader)
        {
            global::SelroFen.Trading.MarketSnapshot result = new global::SelroFen.Trading.MarketSnapshot();
            result.Request = reader.ReadInt32();
            result.Page = reader.ReadInt32();
            result.Total = reader.ReadInt32();
            result.NpcId = reader.ReadStringAllocated();
            result.Status = ReadMarketStatus(reader);
            result.Mine = reader.ReadBoolean();
            result.Gems = reader.ReadInt64();
            result.InventoryRevision = reader.ReadInt64();
            result.WalletRevision = reader.ReadInt64();
            result.Rows = ReadMarketRowArray(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the market status enum.
        /// </summary>
        public static global::SelroFen.Trading.MarketStatus ReadMarketStatus(Reader reader)
        {
            return (global::SelroFen.Trading.MarketStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads five strings, GiveQuantity and WantQuantity as longs, then three bools: Mine, Sold
        /// and Merchant. Mine also appears on MarketSnapshot as a separate value read in that
        /// method.
        /// </summary>
        public static global::SelroFen.Trading.MarketRow ReadMarketRow(Reader reader)
        {
            global::SelroFen.Trading.MarketRow result = new global::SelroFen.Trading.MarketRow();
            result.Id = reader.ReadStringAllocated();
            result.Seller = reader.ReadStringAllocated();
            result.Buyer = reader.ReadStringAllocated();
            result.GiveId = reader.ReadStringAllocated();
            result.WantId = reader.ReadStringAllocated();
            result.GiveQuantity = reader.ReadInt64();
            result.WantQuantity = reader.ReadInt64();
            result.Mine = reader.ReadBoolean();
            result.Sold = reader.ReadBoolean();
            result.Merchant = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads an array of market rows, each read with ReadMarketRow.
        /// </summary>
        public static global::SelroFen.Trading.MarketRow[] ReadMarketRowArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Trading.MarketRow>();
        }

        /// <summary>
        /// Reads exactly five ints in a fixed order: Character, Feralis, Season, Achievements and
        /// Market.
        /// </summary>
        public static global::SelroFen.Progression.NotificationSummary ReadNotificationSummary(Reader reader)
        {
            global::SelroFen.Progression.NotificationSummary result = new global::SelroFen.Progression.NotificationSummary();
            result.Character = reader.ReadInt32();
            result.Feralis = reader.ReadInt32();
            result.Season = reader.ReadInt32();
            result.Achievements = reader.ReadInt32();
            result.Market = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the reward track enum.
        /// </summary>
        public static global::SelroFen.Progression.RewardTrack ReadRewardTrack(Reader reader)
        {
            return (global::SelroFen.Progression.RewardTrack)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the reward action enum.
        /// </summary>
        public static global::SelroFen.Progression.RewardAction ReadRewardAction(Reader reader)
        {
            return (global::SelroFen.Progression.RewardAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads seven ints, the track and status bytes, seven longs, the PassUnlocked bool, the
        /// SeasonId string, and the entry array last. SeasonStarts, SeasonEnds and ServerNow are
        /// all 64-bit, so they can be compared directly with each other once read.
        /// </summary>
        public static global::SelroFen.Progression.RewardPageSnapshot ReadRewardPageSnapshot(Reader reader)
        {
            global::SelroFen.Progression.RewardPageSnapshot result = new global::SelroFen.Progression.RewardPageSnapshot();
            result.RequestId = reader.ReadInt32();
            result.Page = reader.ReadInt32();
            result.Total = reader.ReadInt32();
            result.CharacterLevel = reader.ReadInt32();
            result.FeralisLevel = reader.ReadInt32();
            result.ClaimableCount = reader.ReadInt32();
            result.ClaimedCount = reader.ReadInt32();
            result.Track = ReadRewardTrack(reader);
            result.Status = ReadRewardStatus(reader);
            result.Revision = reader.ReadInt64();
            result.Gems = reader.ReadInt64();
            result.SeasonExperience = reader.ReadInt64();
            result.SeasonStarts = reader.ReadInt64();
            result.SeasonEnds = reader.ReadInt64();
            result.ServerNow = reader.ReadInt64();
            result.Price = reader.ReadInt64();
            result.PassUnlocked = reader.ReadBoolean();
            result.SeasonId = reader.ReadStringAllocated();
            result.Entries = ReadRewardEntrySnapshotArray(reader);
            return result;
        }

        /// <summary>
        /// Reads Id as a string, then Claimed and Available as two bools.
        /// </summary>
        public static global::SelroFen.Progression.RewardEntrySnapshot ReadRewardEntrySnapshot(Reader reader)
        {
            global::SelroFen.Progression.RewardEntrySnapshot result = new global::SelroFen.Progression.RewardEntrySnapshot();
            result.Id = reader.ReadStringAllocated();
            result.Claimed = reader.ReadBoolean();
            result.Available = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads an array of reward entries, each read with ReadRewardEntrySnapshot.
        /// </summary>
        public static global::SelroFen.Progression.RewardEntrySnapshot[] ReadRewardEntrySnapshotArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Progression.RewardEntrySnapshot>();
        }

        /// <summary>
        /// Reads one byte and casts it to the social action enum.
        /// </summary>
        public static global::SelroFen.Social.SocialAction ReadSocialAction(Reader reader)
        {
            return (global::SelroFen.Social.SocialAction)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads three ints and a status byte, then three separate SocialRow arrays and one single
        /// SocialRow in Found. Each array has its own length in the stream, and Found is read as a
        /// full row with no flag in front of it.
        /// </summary>
        public static global::SelroFen.Social.SocialSnapshot ReadSocialSnapshot(Reader reader)
        {
            global::SelroFen.Social.SocialSnapshot result = new global::SelroFen.Social.SocialSnapshot();
            result.Request = reader.ReadInt32();
            result.SelfCode = reader.ReadInt32();
            result.LeaderCode = reader.ReadInt32();
            result.Status = ReadSocialStatus(reader);
            result.Friends = ReadSocialRowArray(reader);
            result.Requests = ReadSocialRowArray(reader);
            result.Members = ReadSocialRowArray(reader);
            result.Found = ReadSocialRow(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the social status enum.
        /// </summary>
        public static global::SelroFen.Social.SocialStatus ReadSocialStatus(Reader reader)
        {
            return (global::SelroFen.Social.SocialStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads two ints, two strings, two bools and the relation byte, then SecondsLeft as an int
        /// after the enum. Moving the relation read would shift SecondsLeft.
        /// </summary>
        public static global::SelroFen.Social.SocialRow ReadSocialRow(Reader reader)
        {
            global::SelroFen.Social.SocialRow result = new global::SelroFen.Social.SocialRow();
            result.Code = reader.ReadInt32();
            result.Level = reader.ReadInt32();
            result.Name = reader.ReadStringAllocated();
            result.Area = reader.ReadStringAllocated();
            result.Online = reader.ReadBoolean();
            result.Leader = reader.ReadBoolean();
            result.Relation = ReadSocialRelation(reader);
            result.SecondsLeft = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the social relation enum.
        /// </summary>
        public static global::SelroFen.Social.SocialRelation ReadSocialRelation(Reader reader)
        {
            return (global::SelroFen.Social.SocialRelation)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads an array of social rows. It is called three times in a row by ReadSocialSnapshot.
        /// </summary>
        public static global::SelroFen.Social.SocialRow[] ReadSocialRowArray(Reader reader)
        {
            return reader.ReadArrayAllocated<global::SelroFen.Social.SocialRow>();
        }

        /// <summary>
        /// Reads the Sender and Recipient ints, then the SenderName, RecipientName and Message
        /// strings, and Party as a bool last.
        /// </summary>
        public static global::SelroFen.Social.SocialChat ReadSocialChat(Reader reader)
        {
            global::SelroFen.Social.SocialChat result = new global::SelroFen.Social.SocialChat();
            result.Sender = reader.ReadInt32();
            result.Recipient = reader.ReadInt32();
            result.SenderName = reader.ReadStringAllocated();
            result.RecipientName = reader.ReadStringAllocated();
            result.Message = reader.ReadStringAllocated();
            result.Party = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// Reads configured as a bool, two strings, and hideHeadgear as a bool, then expression as
        /// a raw unpacked byte. The expression is stored as a byte value, not cast to an enum.
        /// </summary>
        public static global::SelroFen.Visuals.TamerAppearance ReadTamerAppearance(Reader reader)
        {
            global::SelroFen.Visuals.TamerAppearance result = new global::SelroFen.Visuals.TamerAppearance();
            result.configured = reader.ReadBoolean();
            result.characterId = reader.ReadStringAllocated();
            result.outfitId = reader.ReadStringAllocated();
            result.hideHeadgear = reader.ReadBoolean();
            result.expression = reader.ReadUInt8Unpacked();
            return result;
        }

        /// <summary>
        /// Reads request as an int and the save status byte, then a full appearance record inline,
        /// then gems and revision as longs, and the owned string array last.
        /// </summary>
        public static global::SelroFen.Progression.TamerResponse ReadTamerResponse(Reader reader)
        {
            global::SelroFen.Progression.TamerResponse result = new global::SelroFen.Progression.TamerResponse();
            result.request = reader.ReadInt32();
            result.status = ReadTamerSaveStatus(reader);
            result.appearance = ReadTamerAppearance(reader);
            result.gems = reader.ReadInt64();
            result.revision = reader.ReadInt64();
            result.owned = ReadStringArray(reader);
            return result;
        }

        /// <summary>
        /// Reads one byte and casts it to the save status enum.
        /// </summary>
        public static global::SelroFen.Progression.TamerSaveStatus ReadTamerSaveStatus(Reader reader)
        {
            return (global::SelroFen.Progression.TamerSaveStatus)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// Reads one byte and casts it to the companion order enum.
        /// </summary>
        public static global::SelroFen.Gameplay.FeralisCompanionOrder ReadFeralisCompanionOrder(Reader reader)
        {
            return (global::SelroFen.Gameplay.FeralisCompanionOrder)reader.ReadUInt8Unpacked();
        }

        /// <summary>
        /// This is the only enum reader in this class that uses ReadInt32 instead of a single
        /// unpacked byte, so its bytes on the wire differ from every other enum here. Changing it
        /// to the byte read would change how many bytes it consumes.
        /// </summary>
        public static global::SelroFen.Enemies.EnemyTemperament ReadEnemyTemperament(Reader reader)
        {
            return (global::SelroFen.Enemies.EnemyTemperament)reader.ReadInt32();
        }

        /// <summary>
        /// Reads one byte and casts it to the lifecycle phase enum, the same as the other
        /// byte-backed enum readers.
        /// </summary>
        public static global::SelroFen.Enemies.EnemyLifecyclePhase ReadEnemyLifecyclePhase(Reader reader)
        {
            return (global::SelroFen.Enemies.EnemyLifecyclePhase)reader.ReadUInt8Unpacked();
        }
    }


}
