/*
 * Commits one prepared item use. Each effect's persistent change is applied in order, then the
 * consumption callback saves it. Effects run their after-commit step only if saving returned true.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    public sealed class PreparedItemUse
    {
        private readonly List<IPreparedItemEffect> _effects;
        private bool _executed;

        public PreparedItemUse(List<IPreparedItemEffect> effects) =>
            _effects = new List<IPreparedItemEffect>(effects);

        public bool TryCommit(Func<bool> persistConsumption)
        {
            if (_executed) return false;
            // The instance is marked executed before anything runs, so even a failed attempt
            // cannot be retried on it.
            _executed = true;
            bool committed = false;
            int applied = 0;
            try
            {
                foreach (IPreparedItemEffect effect in _effects)
                {
                    // The counter is raised before ApplyPersistent, so an effect that throws
                    // midway is rolled back too, in reverse order together with the earlier ones.
                    applied++;
                    effect.ApplyPersistent();
                }
                committed = persistConsumption();
            }
            finally { if (!committed) for (int i = applied - 1; i >= 0; i--) _effects[i].RollbackPersistent(); }
            if (!committed) return false;
            foreach (IPreparedItemEffect effect in _effects) effect.ApplyAfterCommit();
            return true;
        }
    }
}
