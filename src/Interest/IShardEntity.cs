using SelroFen.Core;

namespace SelroFen.Interest
{
    /// <summary>
    /// A networked object that lives in one shard; objects in different shards never observe each
    /// other.
    /// </summary>
    public interface IShardEntity
    {
        ShardId Shard { get; }
    }
}
