/*
 * Caches one creature's decoded mutation list and its resolved elite so that calls with unchanged
 * input skip decoding and filtering. Decode decodes again only when the raw string changes, and
 * when it does it marks the elite stale. Resolve clamps the level and rebuilds the elite when the
 * cache is stale or when the level, tame flag or generation differs.
 */
namespace CyriBex.Creatures {
    public sealed class MutationSelectionRules {
        string _raw;
        int _level, _generation;
        bool _tame, _cached;
        string[] _decoded = System.Array.Empty<string>();
        EliteRules.Elite _effective;

        public string[] Decode (string raw) {
            if (raw != _raw) {
                _raw = raw;
                _decoded = MutationRules.Decode(raw);
                _cached = false;
            }
            return _decoded;
        }

        public EliteRules.Elite Resolve (string raw, int level, bool tame, int generation, System.Func<string, bool> enabled) {
            string[] decoded = Decode(raw);
            level = EliteRules.ClampLevel(level);
            if (!_cached || level != _level || tame != _tame || generation != _generation) {
                _level = level; _tame = tame; _generation = generation;
                // A level of zero or less yields no mutations. Otherwise the decoded ids go
                // through MutationRules.Active with the enabled check, then through the tamed
                // filter.
                _effective = new EliteRules.Elite {
                    Level = level,
                    Mutations = level <= 0 ? System.Array.Empty<string>() :
                        MutationTargetRules.Active(tame, MutationRules.Active(decoded, enabled))
                };
                _cached = true;
            }
            return _effective;
        }
    }
}
