/*
 * Applies friend and party rules to five-digit player codes. SocialParties keeps parties and
 * invites only in memory and prunes offline members and stale invites at the start of each Apply.
 * SocialStore loads friend links and identities from social.json and validates them. Each change
 * is made on a deep copy, which is validated, written through a temporary file and only then made
 * the live book. Recipients joins both, using accepted friendships to allow direct messages.
 */
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SelroFen.Social
{
    /// <summary>
    /// SocialStore.Apply answers Invalid for every party action; SocialParties.Apply reaches its
    /// final Invalid only after its leader checks pass.
    /// </summary>
    public enum SocialAction
    {
        Read,
        AddFriend,
        AcceptFriend,
        DeclineFriend,
        RemoveFriend,
        CreateParty,
        InviteParty,
        AcceptParty,
        DeclineParty,
        LeaveParty,
        Kick,
        Promote
    }

    public enum SocialStatus
    {
        None,
        Done,
        Full,
        Pending,
        Ready,
        Expired,
        NotFriend,
        Offline,
        NotFound,
        Invalid,
        MuteActive,
        NotLeader,
        Wait,
        Unavailable
    }


    public sealed class SocialParties
    {
        /// <summary>
        /// The member at index 0 leads, so removing the leader makes the next member lead.
        /// </summary>
        public sealed class Party
        {
            public string id = Guid.NewGuid().ToString("N");
            public List<int> members = new();
            /// <summary>
            /// Valid only while members is non-empty; LeaveParty and Prune remove a party as soon
            /// as it empties.
            /// </summary>
            public int Leader => this.members[0];
        }

        public sealed class Invite
        {
            public int from, to;
            public string party;
            /// <summary>
            /// Absolute time in the units of the caller's now argument; InviteParty sets it to now
            /// plus 60.
            /// </summary>
            public double expires;
        }

        public readonly List<Party> Groups = new();
        public readonly List<Invite> Invites = new();

        /// <summary>
        /// The Invalid checks on create, invite and accept keep each code in at most one party, so
        /// the first match is the only one.
        /// </summary>
        public Party Find(int code)
        {
            return this.Groups.FirstOrDefault(p => p.members.Contains(code));
        }

        /// <summary>
        /// Membership is pruned before invites, so in the same pass an invite is dropped if it has
        /// expired, if either side is offline, or if its sender no longer leads the named party.
        /// </summary>
        public void Prune(HashSet<int> online, double now)
        {
            foreach (var g in this.Groups.ToArray())
            {
                g.members.RemoveAll(c => !online.Contains(c));
                if (g.members.Count == 0)
                    this.Groups.Remove(g);
            }

            this.Invites.RemoveAll(i => i.expires <= now || !online.Contains(i.to) || !online.Contains(i.from) ||
                                        !this.Groups.Any(p => p.id == i.party && p.Leader == i.from));
        }

        public SocialStatus Apply(
            int self,
            int target,
            SocialAction action,
            HashSet<int> online,
            double now)
        {
            this.Prune(online, now);
            if (!online.Contains(self))
                return SocialStatus.Offline;

            var mine = this.Find(self);
            if (action == SocialAction.CreateParty)
            {
                if (mine != null)
                    return SocialStatus.Ready;
                this.Groups.Add(new Party { members = new List<int> { self } });
                return SocialStatus.Done;
            }

            if (action == SocialAction.LeaveParty)
            {
                if (mine == null)
                    return SocialStatus.Invalid;
                mine.members.Remove(self);
                if (mine.members.Count == 0)
                    this.Groups.Remove(mine);
                this.Prune(online, now);
                return SocialStatus.Done;
            }

            if (self == target)
                return SocialStatus.Invalid;
            if (action == SocialAction.InviteParty)
            {
                if (!online.Contains(target))
                    return SocialStatus.Offline;
                if (this.Find(target) != null)
                    return SocialStatus.Invalid;
                if (mine == null)
                {
                    mine = new Party { members = new List<int> { self } };
                    this.Groups.Add(mine);
                }

                if (mine.Leader != self)
                    return SocialStatus.NotLeader;
                if (mine.members.Count >= 4)
                    return SocialStatus.Full;
                if (this.Invites.Any(i => i.to == target))
                    return SocialStatus.Pending;

                this.Invites.Add(new Invite { from = self, to = target, party = mine.id, expires = now + 60 });
                return SocialStatus.Done;
            }

            if (action == SocialAction.AcceptParty || action == SocialAction.DeclineParty)
            {
                // Prune has already removed expired invites, so a missing match reports Expired.
                var invite = this.Invites.FirstOrDefault(i => i.to == self && i.from == target);
                if (invite == null)
                    return SocialStatus.Expired;
                if (action == SocialAction.DeclineParty)
                {
                    this.Invites.Remove(invite);
                    return SocialStatus.Done;
                }

                // The sender must still lead the invited party; accepting clears every other
                // invite addressed to the caller.
                var party = this.Groups.FirstOrDefault(p => p.id == invite.party && p.Leader == target);
                if (mine != null || party == null)
                    return SocialStatus.Invalid;
                if (party.members.Count >= 4)
                    return SocialStatus.Full;
                party.members.Add(self);
                this.Invites.RemoveAll(i => i.to == self);
                return SocialStatus.Done;
            }

            // Kick and Promote require the caller to lead a party that contains the target.
            if (mine == null || mine.Leader != self)
                return SocialStatus.NotLeader;
            if (!mine.members.Contains(target))
                return SocialStatus.NotFound;
            if (action == SocialAction.Kick)
            {
                mine.members.Remove(target);
                return SocialStatus.Done;
            }

            if (action == SocialAction.Promote)
            {
                mine.members.Remove(target);
                // Example: members [5, 8, 9], promote 9 gives [9, 5, 8]; the Prune then drops
                // invites still sent by 5.
                mine.members.Insert(0, target);
                this.Prune(online, now);
                return SocialStatus.Done;
            }

            return SocialStatus.Invalid;
        }

        /// <summary>
        /// A party message goes to the online members of the sender's party, sender included, or to
        /// no one. A direct message goes to sender and target only when they differ, both are
        /// online and they are accepted friends.
        /// </summary>
        public int[] Recipients(int sender, int target, bool party, SocialStore store, HashSet<int> online)
        {
            if (!online.Contains(sender))
                return Array.Empty<int>();
            if (party)
                return this.Find(sender)?.members.Where(online.Contains).ToArray() ?? Array.Empty<int>();
            if (target == sender || !online.Contains(target) || !store.Friends(sender, target))
                return Array.Empty<int>();
            return new[] { sender, target };
        }
    }

    public sealed class SocialStore
    {
        private readonly string _path;
        public SocialBook Book { get; private set; }

        /// <summary>
        /// A file without people or links arrays, or not at version 1, throws instead of loading,
        /// so a damaged book is never replaced by an empty one.
        /// </summary>
        public SocialStore(string root)
        {
            Directory.CreateDirectory(root);
            _path = Path.Combine(root, "social.json");
            if (File.Exists(_path))
            {
                string json = File.ReadAllText(_path);
                Newtonsoft.Json.Linq.JObject raw = Newtonsoft.Json.Linq.JObject.Parse(json);
                if (!(raw["people"] is Newtonsoft.Json.Linq.JArray) || !(raw["links"] is Newtonsoft.Json.Linq.JArray) ||
                    (int?)raw["version"] != 1)
                    throw new InvalidDataException("Incomplete social book; refusing to reset IDs.");
                Book = JsonUtility.FromJson<SocialBook>(json);
            }
            else
            {
                Book = new SocialBook();
            }

            Validate(Book);
        }

        /// <summary>
        /// Requires version 1 and at most 90000 people, each with a non-empty account and a code
        /// from 10000 to 99999, with codes and accounts unique. Each link must join two distinct
        /// known codes, and no pair may repeat in either direction, keyed as min:max.
        /// </summary>
        private static void Validate(SocialBook b)
        {
            if (b == null || b.version != 1 || b.people == null || b.links == null || b.people.Count > 90000 ||
                b.people.Any(p => p == null || string.IsNullOrEmpty(p.account) || p.code is < 10000 or > 99999) ||
                b.people.Select(p => p.code).Distinct().Count() != b.people.Count ||
                b.people.Select(p => p.account).Distinct().Count() != b.people.Count)
                throw new InvalidDataException("Invalid social identities.");
            HashSet<int> codes = b.people.Select(p => p.code).ToHashSet();
            HashSet<string> pairs = new();
            foreach (SocialLink link in b.links)
                if (link == null || link.from == link.to || !codes.Contains(link.from) || !codes.Contains(link.to) ||
                    !pairs.Add(Math.Min(link.from, link.to) + ":" + Math.Max(link.from, link.to)))
                    throw new InvalidDataException("Invalid social relationships.");
        }

        /// <summary>
        /// A JSON round trip gives a deep copy, so edits leave Book untouched until Commit.
        /// </summary>
        private SocialBook Copy()
        {
            return JsonUtility.FromJson<SocialBook>(JsonUtility.ToJson(this.Book));
        }

        /// <summary>
        /// Validates before writing, so an invalid book never reaches disk. The data is written as
        /// UTF-8 without BOM to a .tmp file and flushed, then swapped in with File.Replace or
        /// File.Move. Book changes only after that succeeds.
        /// </summary>
        private void Commit(SocialBook next)
        {
            Validate(next);
            string tmp = this._path + ".tmp";
            byte[] data = new System.Text.UTF8Encoding(false).GetBytes(JsonUtility.ToJson(next, true));
            using (FileStream s = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                s.Write(data, 0, data.Length);
                s.Flush(true);
            }

            if (File.Exists(this._path))
                File.Replace(tmp, this._path, null);
            else
                File.Move(tmp, this._path);
            this.Book = next;
        }

        /// <summary>
        /// Returns the existing person, renamed if the name differs, or registers the account under
        /// a free code.
        /// </summary>
        public SocialPerson Ensure(string account, string name, Func<int> candidate = null)
        {
            if (string.IsNullOrWhiteSpace(account))
                throw new ArgumentException("Authenticated account required.");
            SocialPerson current = this.Book.people.FirstOrDefault(p => p.account == account);
            if (current != null && current.name == name)
                return current;
            SocialBook next = this.Copy();
            if (current != null)
            {
                next.people.First(p => p.account == account).name = name;
                this.Commit(next);
                return next.people.First(p => p.account == account);
            }

            if (next.people.Count >= 90000)
                throw new InvalidOperationException("Five-digit ID space exhausted.");
            int code = candidate != null
                ? candidate()
                : System.Security.Cryptography.RandomNumberGenerator.GetInt32(10000, 100000);
            // Folds any candidate into 10000 to 99999; example: 123456 gives 10000 + 113456 mod
            // 90000 = 33456, and values below 10000 wrap through the unsigned cast and still land
            // in range.
            code = 10000 + (int)(((uint)(code - 10000)) % 90000u);
            HashSet<int> used = next.people.Select(p => p.code).ToHashSet();
            // Probes upward and wraps 99999 to 10000; the count check above ensures a free code
            // exists.
            while (used.Contains(code))
                code = code == 99999 ? 10000 : code + 1;
            SocialPerson person = new() { account = account, name = name, code = code };
            next.people.Add(person);
            this.Commit(next);
            return person;
        }

        public bool Friends(int a, int b)
        {
            return this.Book.links.Any(l => l.accepted && Pair(l, a, b));
        }

        public static bool Pair(SocialLink l, int a, int b)
        {
            return l.from == a && l.to == b || l.from == b && l.to == a;
        }

        public SocialStatus Apply(int self, int target, SocialAction action)
        {
            if (self == target || !this.Book.people.Any(p => p.code == self) ||
                !this.Book.people.Any(p => p.code == target))
                return SocialStatus.NotFound;
            SocialBook next = this.Copy();
            SocialLink existing = next.links.FirstOrDefault(l => Pair(l, self, target));
            int Count(int c)
            {
                return next.links.Count(l => l.accepted && (l.from == c || l.to == c));
            }

            switch (action)
            {
                case SocialAction.AddFriend:
                    if (existing != null)
                        return existing.accepted ? SocialStatus.Ready : SocialStatus.Pending;
                    // AddFriend answers Pending even when the target had already asked, so it
                    // never auto-accepts. The limits are 100 accepted friends on each side, 20
                    // outgoing pending requests from the sender and 20 incoming pending requests
                    // for the target.
                    if (Count(self) >= 100 || Count(target) >= 100 ||
                        next.links.Count(l => !l.accepted && l.from == self) >= 20 ||
                        next.links.Count(l => !l.accepted && l.to == target) >= 20)
                        return SocialStatus.Full;
                    next.links.Add(new SocialLink { from = self, to = target });
                    break;
                case SocialAction.AcceptFriend:
                    // Only the recipient of a pending request may accept it, and both sides still
                    // need room under 100.
                    if (existing == null || existing.accepted || existing.to != self)
                        return SocialStatus.Invalid;
                    if (Count(self) >= 100 || Count(target) >= 100)
                        return SocialStatus.Full;
                    existing.accepted = true;
                    break;
                case SocialAction.DeclineFriend:
                    // Either side may decline a pending request, so a sender can also withdraw
                    // one.
                    if (existing == null || existing.accepted)
                        return SocialStatus.Invalid;
                    next.links.Remove(existing);
                    break;
                case SocialAction.RemoveFriend:
                    if (existing is not { accepted: true })
                        return SocialStatus.Invalid;
                    next.links.Remove(existing);
                    break;
                default:
                    return SocialStatus.Invalid;
            }

            // A rejected action returns earlier, leaving both the file and Book unchanged.
            this.Commit(next);
            return SocialStatus.Done;
        }
    }
}
