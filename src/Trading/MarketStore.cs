/*
 * Persists the market book to disk and keeps it consistent with player profile saves. A pending
 * journal holding the old and new book is written before a profile is saved. That way a crash
 * between the two writes can be resolved later by checking whether the saved profile holds the
 * transaction's receipt. Recover runs on construction and before every save or commit, so an
 * unresolved journal is always settled first. Files are written through a temp file and then
 * swapped into place.
 */
using System;
using System.IO;
using System.Linq;
using SelroFen.Items;
using SelroFen.Progression;
using Newtonsoft.Json.Linq;

namespace SelroFen.Trading
{
    public sealed class MarketStore
    {
        readonly string _path, _journal; readonly Func<string, string, PlayerProgressProfile> _load;
        [Serializable] sealed class Journal { public string account, username, receipt; public MarketBook before, after; }
        public MarketBook Book { get; private set; }
        public MarketStore(string root, Func<string, string, PlayerProgressProfile> load)
        {
            Directory.CreateDirectory(root); _path = Path.Combine(root, "market.json"); _journal = _path + ".pending"; _load = load;
            Recover(); Book = File.Exists(_path) ? Read<MarketBook>(_path) : new MarketBook();
            // An invalid book throws rather than starting empty, so escrowed goods are not
            // silently lost.
            if (!Book.Valid) throw new InvalidDataException("Invalid market; refusing to reset escrow.");
        }
        static T Read<T>(string path)
        {
            // Required fields must be present and integer before parsing, because JsonUtility
            // leaves missing fields at their defaults. Skipping this check would turn a truncated
            // file into an empty market. A journal is checked on both its before and after books.
            bool Complete(JToken token) => token is JObject o && o["offers"] is JArray && o["revision"]?.Type == JTokenType.Integer
                && o["version"]?.Type == JTokenType.Integer && o["nextMerchantAt"]?.Type == JTokenType.Integer;
            string json = File.ReadAllText(path);
            var source = JObject.Parse(json);
            if (typeof(T) == typeof(MarketBook) ? !Complete(source) : !Complete(source["before"]) || !Complete(source["after"]))
                throw new InvalidDataException("Incomplete market storage; refusing to reset escrow.");
            return UnityEngine.JsonUtility.FromJson<T>(json);
        }
        static void Write<T>(string path, T value)
        {
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(UnityEngine.JsonUtility.ToJson(value, true));
            // Bytes are flushed to disk before the swap, so the target path never holds a partial
            // file.
            string next = path + ".tmp"; using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
        }
        public void Recover()
        {
            if (!File.Exists(_journal)) return;
            var j = Read<Journal>(_journal); if (j == null || string.IsNullOrEmpty(j.account) || string.IsNullOrEmpty(j.receipt) || j.before?.Valid != true || j.after?.Valid != true)
                throw new InvalidDataException("Invalid market journal; manual recovery required.");
            var p = _load(j.account, j.username); if (p?.inventory?.IsValid() != true) throw new InvalidDataException("Cannot recover market receipt.");
            // If the persisted profile contains the receipt, its save landed and the new book is
            // correct; otherwise the old book stands.
            MarketBook truth = p.inventory.receipts.Contains(j.receipt) ? j.after : j.before;
            Write(_path, truth); File.Delete(_journal); Book = truth;
        }
        public void SaveBook(MarketBook next)
        {
            Recover(); if (!next.Valid) throw new InvalidDataException("Invalid market book.");
            Write(_path, next); Book = next;
        }
        public bool Commit(PlayerProgressProfile profile, InventoryData inventory, RewardProgressData rewards,
            MarketBook next, string receipt, Action<PlayerProgressProfile> save)
        {
            Recover(); if (!next.Valid || !inventory.IsValid() || !inventory.receipts.Contains(receipt)) throw new InvalidDataException("Invalid market transaction.");
            // The journal must exist before the profile save, or a crash after saving could not
            // restore the matching book.
            Write(_journal, new Journal { account = profile.accountId, username = profile.username, receipt = receipt, before = Book, after = next });
            var oldInventory = profile.inventory; var oldRewards = profile.rewards;
            profile.inventory = inventory; profile.rewards = rewards;
            try { save(profile); }
            catch { profile.inventory = oldInventory; profile.rewards = oldRewards; try { Recover(); } catch (IOException) { } catch (UnauthorizedAccessException) { } return false; }
            Book = next;
            // The profile is already saved here, so write errors are ignored. The journal then
            // stays, and the next Recover completes the book write.
            try { Write(_path, next); File.Delete(_journal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return true;
        }
    }
}
