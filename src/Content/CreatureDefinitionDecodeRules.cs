/*
 * Turns creature definition JSON into validated CreatureDef sets and keeps them consistent across
 * a session. TryDecode bounds the text, parses it, builds objects through a reflective reader and
 * validates them alone and combined with the built-in definitions that Combine supplies. The file
 * rules read the definitions file with an in-memory and on-disk last-good fallback, the donor
 * rules choose between payloads and drop definitions whose donor assets are absent, and the sync
 * rules install a combined set and build every attack and creature. CreatureDefinitionLife drives
 * these from host events: Start, WorldStart, SceneStarting, then MayCreateObjects to run deferred
 * work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyriBex.Core;

namespace CyriBex.Creatures.Content
{
    public static class CreatureDefinitionDecodeRules
    {
        public const string FileName = "definitions.json";

        /// <summary>
        /// Text over 64 KiB in either characters or UTF-8 bytes fails with the preset error.
        /// Definitions are validated alone and then appended to the built-ins, so a clash with a
        /// built-in also fails; any failure nulls definitions. Only FormatException from Read
        /// becomes an error here.
        /// </summary>
        public static bool TryDecode(string text, out CreatureDef[] definitions, out string error)
        {
            definitions = null;
            error = "definition payload";
            if (text == null || text.Length > 64 * 1024 || Encoding.UTF8.GetByteCount(text) > 64 * 1024) return false;
            object parsed = null;
            if (!BoundedJson.TryParse(text, 64 * 1024, 8, true, out parsed, out error)) return false;
            try
            {
                definitions = (CreatureDef[])Read(parsed, typeof(CreatureDef[]));
                error = CreatureDefRules.Validate(definitions);
                if (error != null) { definitions = null; return false; }
                error = CreatureDefRules.Validate(Combine(definitions));
                if (error != null) { definitions = null; return false; }
                return true;
            }
            catch (FormatException ex) { definitions = null; error = ex.Message; return false; }
        }

        /// <summary>
        /// Builds a new array each call in fixed order: the examples, then the arsenal, crypt
        /// fighters, coffer, stonecaster, rimehide and tendriler, then custom, so custom
        /// definitions always come last.
        /// </summary>
        public static CreatureDef[] Combine(CreatureDef[] custom)
        {
            var built = CreatureDefRules.Examples();
            var fixedNative = new List<CreatureDef>(NewCreatureRules.Arsenal());
            fixedNative.AddRange(NewCreatureRules.CryptFighters());
            fixedNative.Add(NewCreatureRules.Coffer());
            fixedNative.Add(NewCreatureRules.Stonecaster());
            fixedNative.Add(NewCreatureRules.Rimehide());
            fixedNative.Add(NewCreatureRules.Tendriler());
            var all = new CreatureDef[built.Length + fixedNative.Count + custom.Length];
            built.CopyTo(all, 0); fixedNative.CopyTo(all, built.Length);
            custom.CopyTo(all, built.Length + fixedNative.Count);
            return all;
        }

        /// <summary>
        /// Null is allowed only for reference and Nullable types, and Nullable is read as its
        /// underlying type. Strings are capped at 128 characters; numbers must arrive as finite
        /// in-range doubles, and ints must be whole, so 3.0 reads as 3 while 3.5 throws. Every
        /// mismatch throws FormatException.
        /// </summary>
        static object Read(object value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null)
            {
                if (!type.IsValueType || underlying != null) return null;
                throw new FormatException("null value");
            }
            if (underlying != null) return Read(value, underlying);
            if (type == typeof(string))
            {
                if (value is string text && text.Length <= 128) return text;
                throw new FormatException("string bound or type");
            }
            if (type == typeof(bool) && value is bool b) return b;
            if (type == typeof(float) && value is double finite && !double.IsNaN(finite) && !double.IsInfinity(finite) &&
                finite >= float.MinValue && finite <= float.MaxValue) return (float)finite;
            if (type == typeof(int) && value is double integral && integral >= int.MinValue &&
                integral <= int.MaxValue && integral == Math.Truncate(integral)) return (int)integral;
            if (type.IsArray && value is List<object> list)
            {
                var elementType = type.GetElementType();
                // Definition lists are capped at MaxDefinitions, float arrays such as Tint at 4
                // and every other array at 16 entries.
                int limit = elementType == typeof(CreatureDef) ? CreatureDefRules.MaxDefinitions : elementType == typeof(float) ? 4 : 16;
                if (list.Count > limit) throw new FormatException("entry count");
                var array = Array.CreateInstance(elementType, list.Count);
                for (int i = 0; i < list.Count; i++) array.SetValue(Read(list[i], elementType), i);
                return array;
            }
            // Each key must name a public instance field exactly, as GetField matches
            // case-sensitively, so one unknown key fails the whole payload; omitted keys keep the
            // field's initializer.
            if ((type == typeof(CreatureDef) || type == typeof(CreatureAiDef) ||
                type == typeof(CreatureSpawnDef) || type == typeof(CreatureDropDef) ||
                type == typeof(AttackItemDef)) && value is Dictionary<string, object> obj)
            {
                var instance = Activator.CreateInstance(type);
                foreach (var pair in obj)
                {
                    var field = type.GetField(pair.Key,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (field == null) throw new FormatException("unknown field: " + pair.Key);
                    field.SetValue(instance, Read(pair.Value, field.FieldType));
                }
                return instance;
            }
            throw new FormatException("definition value type");
        }
    }

    public static class CreatureDefinitionDonorRules
    {
        /// <summary>
        /// Keeps current unless it decodes, some of its combined definitions are unavailable and a
        /// backup exists; backup is then chosen only if it decodes and all of its combined
        /// definitions are available. An undecodable current is returned unchanged.
        /// </summary>
        public static string SelectPayload(string current, string backup, Func<CreatureDef[], CreatureDef[]> available)
        {
            string error;
            if (!CreatureDefinitionDecodeRules.TryDecode(current, out var first, out error)) return current;
            var requested = CreatureDefinitionDecodeRules.Combine(first);
            if (available(requested).Length == requested.Length || backup == null) return current;
            if (!CreatureDefinitionDecodeRules.TryDecode(backup, out var second, out error)) return current;
            var restored = CreatureDefinitionDecodeRules.Combine(second);
            return available(restored).Length == restored.Length ? backup : current;
        }

        /// <summary>
        /// Drops each definition with a missing donor and warns with the last missing name found.
        /// Item-set entries pass if they match any definition's attack name; per attack only the
        /// first failing check among base item, visual and projectile is recorded; drops whose item
        /// starts with MW_ skip the lookup, and the coffer and tendriler flags require fixed donors
        /// checked through projectile.
        /// </summary>
        public static CreatureDef[] Filter(CreatureDef[] definitions,
            Func<string, bool> character, Func<string, bool> item,
            Func<string, bool> visual, Func<string, bool> projectile, Action<string> warn)
        {
            var attackNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in definitions)
                foreach (var attack in definition.Attacks) attackNames.Add(attack.Name);
            var retained = new List<CreatureDef>();
            foreach (var definition in definitions)
            {
                string missing = character(definition.BasePrefab) ? null : definition.BasePrefab;
                foreach (var attack in definition.Attacks)
                    if (!item(attack.BaseItem)) missing = attack.BaseItem;
                    else if (attack.VisualItem != null && !visual(attack.VisualItem)) missing = attack.VisualItem;
                    else if (attack.Projectile != null && !projectile(attack.Projectile)) missing = attack.Projectile;
                foreach (var set in new[] { definition.DefaultItems, definition.RandomItems })
                    if (set != null) foreach (var entry in set)
                            if (!attackNames.Contains(entry) && !item(entry)) missing = entry;
                if (definition.Drops != null) foreach (var drop in definition.Drops)
                    if (!drop.Item.StartsWith("MW_", StringComparison.Ordinal) && !item(drop.Item)) missing = drop.Item;
                if (definition.CofferVisuals && !projectile("piece_chest_wood")) missing = "piece_chest_wood";
                if (definition.TendrilerVisuals && !projectile("staff_greenroots_tentaroot"))
                    missing = "staff_greenroots_tentaroot";
                if (missing != null)
                {
                    warn("Creature definition " + definition.Name + " cannot build locally: missing donor " + missing);
                    continue;
                }
                retained.Add(definition);
            }
            return retained.ToArray();
        }
    }

    public sealed class CreatureDefinitionFileRules
    {
        /// <summary>
        /// Warnings already reported; each distinct message goes out once until ResetWarnings.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> warnings =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Text of the last Commit, preferred over the on-disk backup.
        /// </summary>
        string lastGood;

        public void ResetWarnings() { warnings.Clear(); }

        /// <summary>
        /// Reads at most 65537 bytes, one past the limit, so an oversized file is detected without
        /// reading it all. The strict decoder throws on invalid UTF-8 and keeps a byte-order mark,
        /// hence the manual removal. Text that fails TryDecode throws, so callers get decodable
        /// text or an exception.
        /// </summary>
        static string ReadText(string file)
        {
            byte[] bytes = new byte[65537];
            int used = 0;
            using (var stream = System.IO.File.OpenRead(file))
            {
                int read;
                while (used < bytes.Length && (read = stream.Read(bytes, used, bytes.Length - used)) > 0) used += read;
            }
            if (used > 64 * 1024) throw new FormatException("definition file exceeds 64 KiB");
            string text = new System.Text.UTF8Encoding(false, true).GetString(bytes, 0, used);
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            string error;
            if (!CreatureDefinitionDecodeRules.TryDecode(text, out _, out error)) throw new FormatException(error);
            return text;
        }

        /// <summary>
        /// A missing file or directory goes through MissingCurrent, and resolved, when given,
        /// rejects text whose bases do not resolve. Any failure warns once and returns lastGood,
        /// else the readable .last-good file, each only if it resolves, otherwise null.
        /// </summary>
        public string Read(string file, Action<string> warn, Func<string, bool> resolved = null)
        {
            string backup = file + ".last-good";
            try
            {
                string text;
                try { text = ReadText(file); }
                catch (System.IO.FileNotFoundException) { text = MissingCurrent(backup); }
                catch (System.IO.DirectoryNotFoundException) { text = MissingCurrent(backup); }
                if (resolved != null && !resolved(text)) throw new FormatException("unresolved definition bases");
                return text;
            }
            catch (Exception ex)
            {
                Warn(warn, "Creature definitions could not be read: " + ex.Message +
                    "; retaining last-good definitions, or refusing world start if unavailable");
                if (lastGood != null && (resolved == null || resolved(lastGood))) return lastGood;
                try { string old = ReadText(backup); if (resolved == null || resolved(old)) return old; }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Same order as Read's fallback without the resolved check; null when nothing readable
        /// exists.
        /// </summary>
        public string Backup(string file)
        {
            if (lastGood != null) return lastGood;
            try { return ReadText(file + ".last-good"); } catch (Exception) { return null; }
        }

        /// <summary>
        /// lastGood is set before any disk work, so a failed write still leaves the in-memory copy.
        /// Writing is skipped when the backup already holds this text; otherwise a .tmp file
        /// replaces or becomes the backup, so the backup is swapped whole rather than written in
        /// place.
        /// </summary>
        public void Commit(string file, string text, Action<string> warn)
        {
            lastGood = text;
            string backup = file + ".last-good";
            try { if (ReadText(backup) == text) return; }
            catch (Exception) { }
            try
            {
                System.IO.File.WriteAllText(backup + ".tmp", text, new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(backup)) System.IO.File.Replace(backup + ".tmp", backup, null);
                else System.IO.File.Move(backup + ".tmp", backup);
            }
            catch (Exception ex) { Warn(warn, "Could not persist last-good creature definitions: " + ex.Message); }
        }

        /// <summary>
        /// lastGood, else the backup file, else an empty list when that is absent too; other read
        /// errors propagate to Read's fallback.
        /// </summary>
        string MissingCurrent(string backup)
        {
            if (lastGood != null) return lastGood;
            try { return ReadText(backup); }
            catch (System.IO.FileNotFoundException) { return "[]"; }
            catch (System.IO.DirectoryNotFoundException) { return "[]"; }
        }

        void Warn(Action<string> warn, string message)
        {
            if (!warnings.Add(message)) return;
            warn(message);
        }
    }

    public sealed class CreatureDefinitionLife
    {
        public const string Module = "creatures";
        readonly ICreatureDefinitionHost host;
        /// <summary>
        /// Null outside Start..End, which is what Listening reports.
        /// </summary>
        CreatureDefinitionSyncRules _sync;
        /// <summary>
        /// _pendingLocal marks a local reload deferred to scene readiness; _sceneReady is set by
        /// the first MayCreateObjects after a scene starts; _startingScene is true only during that
        /// call's flush, so the world is not treated as already loaded; _open lets End close only
        /// what Start opened.
        /// </summary>
        bool _pendingLocal, _startupRefused, _sceneReady, _startingScene, _open;

        public CreatureDefinitionLife(ICreatureDefinitionHost host) { this.host = host; }
        public bool Listening { get { return _sync != null; } }
        public bool MaySave { get { return CreatureStartupRules.MaySaveOrCreate(_startupRefused); } }

        /// <summary>
        /// Scene readiness is the sync apply gate, and ForRuntime passes no availability filter, so
        /// Apply installs every combined definition.
        /// </summary>
        public void Start()
        {
            CyriBex.Core.ModuleSetParity.DeclareReadiness(Module);
            host.Open();
            _open = true;
            _sync = CreatureDefinitionSyncRules.ForRuntime(host.ClearDefinitions, host.Define, host.RegisterTable,
                host.BuildRequired, delegate { CyriBex.Core.ModuleSetParity.MarkReady(Module); },
                host.Preflight, () => _sceneReady);
            ReloadLocal();
        }
        /// <summary>
        /// Dropping _sync stops Receive and later reloads.
        /// </summary>
        public void End()
        {
            _sync = null; _pendingLocal = false;
            if (!_open) return;
            _open = false;
            host.Close();
        }

        /// <summary>
        /// Any exception still registers the invalid marker and marks readiness, and a server also
        /// refuses startup.
        /// </summary>
        public void ReloadLocal()
        {
            try { ReloadLocalCore(); }
            catch (Exception ex)
            {
                host.WarnOnce("creatures.definitions.start",
                    "Creature definitions startup refused: " + ex.Message);
                host.RegisterTable("invalid-definitions");
                CyriBex.Core.ModuleSetParity.MarkReady(Module);
                if (host.Server) RefuseStartup();
            }
        }

        /// <summary>
        /// Idempotent until WorldStart clears the flag.
        /// </summary>
        public void RefuseStartup()
        {
            if (_startupRefused) return;
            _startupRefused = true;
            host.StopServer();
        }

        /// <summary>
        /// Defers when the scene is not ready, or on a server whose world is loaded outside a scene
        /// start. An authority commits and publishes only a valid set; a server with an invalid or
        /// unreadable set refuses. E.g. WorldStart on a server clears _sceneReady, so its reload
        /// only sets _pendingLocal and the load runs from MayCreateObjects on an authority.
        /// </summary>
        void ReloadLocalCore()
        {
            if (!host.Allowed || _sync == null || (_startupRefused && host.Server)) return;
            if (!_sceneReady || (host.Server && host.WorldLoaded && !_startingScene))
            { _pendingLocal = true; return; }
            string blob = host.ReadLocal();
            if (blob == null) { host.RegisterTable("invalid-definitions"); if (host.Server) RefuseStartup(); return; }
            string error;
            if (!_sync.Restore(blob, host.Server, host.WorldLoaded && !_startingScene, out error))
            { _pendingLocal = true; return; }
            _pendingLocal = false;
            if (host.Authority && _sync.LastValid) host.Commit(blob);
            if (host.Authority && _sync.LastValid && !host.Publish(blob))
                host.Warn("Creature definitions could not be published");
            if (error != null) host.Warn("Creature definitions: " + error);
            if (host.Server && !_sync.LastValid) RefuseStartup();
        }

        public void Receive(string blob, bool fromServer, bool authority)
        {
            if (!Listening) return;
            string error;
            _sync.Receive(blob, fromServer, authority, out error);
            if (error != null) host.Warn("Received creature definitions rejected: " + error);
        }

        /// <summary>
        /// Clients clear definitions to await the server's set; servers reload locally, which
        /// defers until the scene is ready.
        /// </summary>
        public void WorldStart(bool server)
        {
            _startupRefused = false; _sceneReady = false;
            _sync?.SessionStart();
            if (!server) host.ClearDefinitions();
            if (server) ReloadLocal();
        }
        public void WorldStop() { _sync?.SessionStop(); }

        /// <summary>
        /// A failure while clearing refuses startup on a server.
        /// </summary>
        public void SceneStarting()
        {
            _sceneReady = false;
            try { if (host.Authority && !_startupRefused) host.ClearDefinitions(); }
            catch (Exception ex)
            {
                host.Warn("Creature definitions could not prepare scene: " + ex.Message);
                if (host.Server) RefuseStartup();
            }
        }

        /// <summary>
        /// The first call after a scene starts marks it ready and applies a queued server blob, or
        /// otherwise a deferred local reload on an authority. Hosts that are not allowed always
        /// return true.
        /// </summary>
        public bool MayCreateObjects()
        {
            if (!host.Allowed) return true;
            if (!_sceneReady)
            {
                _sceneReady = true; _startingScene = true;
                try
                {
                    string error;
                    if (_sync.Flush(out error))
                    {
                        if (error != null) host.Warn("Received creature definitions rejected: " + error);
                    }
                    else if (_pendingLocal && host.Authority) ReloadLocal();
                }
                catch (Exception ex)
                {
                    host.Warn("Creature definitions scene startup refused: " + ex.Message);
                    if (host.Server) RefuseStartup();
                }
                finally { _startingScene = false; }
            }
            return CreatureStartupRules.MaySaveOrCreate(_startupRefused);
        }
        /// <summary>
        /// Makes the next ready scene reload local definitions.
        /// </summary>
        public void SceneDestroyed() { _sceneReady = false; _pendingLocal = true; }
    }

    public static class CreatureDefinitionRegistryRules
    {
        /// <summary>
        /// Seeds the check with names owned by other scopes, skipping this scope's own earlier
        /// names, then claims each attack and definition name for scope; the first non-zero TryAdd
        /// returns a refusal naming it, and null means all fit.
        /// </summary>
        public static string Check(CreatureDef[] definitions,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> owners,
            string scope)
        {
            var validator = new RuntimePrefabOwnership();
            foreach (var owner in owners) if (owner.Value != scope) validator.TryAdd(owner.Key, owner.Value);
            foreach (var definition in definitions)
            {
                foreach (var attack in definition.Attacks)
                    if (validator.TryAdd(attack.Name, scope) != 0) return "registry refused " + attack.Name;
                if (validator.TryAdd(definition.Name, scope) != 0) return "registry refused " + definition.Name;
            }
            return null;
        }
    }

    public sealed class CreatureDefinitionSyncRules
    {
        readonly Action clear, ready;
        readonly Action<CreatureDef> define;
        readonly Action<string> register, build;
        /// <summary>
        /// active spans a session; received allows one server blob per session and warned one
        /// repeat warning; pending and pendingBlob hold a blob until canApply allows it.
        /// </summary>
        bool active, received, warned, pending;
        string pendingBlob;
        readonly System.Func<bool> canApply;
        readonly System.Func<CreatureDef[], string> preflight;
        readonly System.Func<CreatureDef[], CreatureDef[]> available;
        public bool LastValid { get; private set; }

        public CreatureDefinitionSyncRules(Action clear, Action<CreatureDef> define,
            Action<string> register, Action<string> build, Action ready,
            System.Func<CreatureDef[], string> preflight = null,
            System.Func<CreatureDef[], CreatureDef[]> available = null,
            System.Func<bool> canApply = null)
        {
            this.canApply = canApply;
            this.preflight = preflight;
            this.available = available;
            this.clear = clear; this.define = define; this.register = register; this.build = build; this.ready = ready;
        }
        public static CreatureDefinitionSyncRules ForRuntime(Action clear, Action<CreatureDef> define,
            Action<string> register, Action<string> build, Action ready,
            System.Func<CreatureDef[], string> preflight, System.Func<bool> canApply)
        {
            return new CreatureDefinitionSyncRules(clear, define, register, build, ready, preflight, null, canApply);
        }
        public void SessionStart() { SessionStop(); active = true; }
        public void SessionStop() { active = received = warned = pending = false; pendingBlob = null; }

        /// <summary>
        /// Returns false when inactive, not from the server, on the authority, or for a repeat;
        /// true when the blob is applied or queued because canApply is false.
        /// </summary>
        public bool Receive(string blob, bool fromServer, bool authority, out string error)
        {
            error = null;
            if (!active || !fromServer || authority) return false;
            if (received) { if (!warned) { warned = true; error = "Ignoring repeated server creature definitions in this session"; } return false; }
            received = true;
            if (canApply != null && !canApply())
            {
                pending = true;
                pendingBlob = blob;
                return true;
            }
            DecodeAndApply(blob, out error);
            return true;
        }

        /// <summary>
        /// The queue is cleared before applying, so a blob is applied at most once.
        /// </summary>
        public bool Flush(out string error)
        {
            error = null;
            if (!active || !pending || (canApply != null && !canApply())) return false;
            string blob = pendingBlob;
            pending = false;
            pendingBlob = null;
            DecodeAndApply(blob, out error);
            return true;
        }

        /// <summary>
        /// A bad envelope or undecodable JSON still applies with no custom definitions and valid
        /// false, so built-ins install and the invalid marker is registered while the error is
        /// kept.
        /// </summary>
        void DecodeAndApply(string blob, out string error)
        {
            error = null;
            string json;
            if (!CreatureDefRules.TryUnpack(blob, out json)) { error = "definition hash or envelope"; Apply(Array.Empty<CreatureDef>(), false, ref error); return; }
            bool decoded = CreatureDefinitionDecodeRules.TryDecode(json, out CreatureDef[] definitions, out error);
            Apply(decoded ? definitions : Array.Empty<CreatureDef>(), decoded, ref error);
        }

        /// <summary>
        /// Refuses while a server has a world loaded.
        /// </summary>
        public bool Restore(string payload, bool server, bool worldLoaded, out string error)
        {
            error = null;
            if (server && worldLoaded) return false;
            bool decoded = CreatureDefinitionDecodeRules.TryDecode(payload, out var definitions, out error);
            Apply(decoded ? definitions : Array.Empty<CreatureDef>(), decoded, ref error, true);
            return true;
        }

        /// <summary>
        /// Falls back in steps: the full combined set, then built-ins alone if preflight or install
        /// fails, then an empty set if those fail preflight or cannot be installed. The registered
        /// table is the fingerprint only when valid; attacks are built before their creature,
        /// LastValid is true only when valid and every build succeeded, and ready is signalled
        /// last, even after a build failure.
        /// </summary>
        void Apply(CreatureDef[] custom, bool valid, ref string error, bool requireAll = false)
        {
            LastValid = false;
            var all = CreatureDefinitionDecodeRules.Combine(custom);
            var installable = available == null ? all : available(all);
            if (requireAll && installable.Length != all.Length)
            { error = "unresolved definition bases; retaining last-good set"; return; }
            try
            {
                string preflightError = preflight?.Invoke(all);
                if (preflightError != null) throw new InvalidOperationException(preflightError);
                Install(all);
            }
            catch (Exception ex)
            {
                error = "invalid-definitions: " + ex.Message;
                valid = false;
                all = CreatureDefinitionDecodeRules.Combine(Array.Empty<CreatureDef>());
                try { if (preflight?.Invoke(all) != null) all = Array.Empty<CreatureDef>(); Install(all); }
                catch (Exception fallbackEx) { error += "; fallback: " + fallbackEx.Message; try { clear(); } catch (Exception) { } all = Array.Empty<CreatureDef>(); }
            }
            installable = available == null ? all : available(all);
            register(valid ? CreatureDefRules.Fingerprint(all) : "invalid-definitions");
            try
            {
                foreach (var definition in installable)
                {
                    foreach (var attack in definition.Attacks) build(attack.Name);
                    build(definition.Name);
                }
                LastValid = valid;
            }
            catch (Exception ex)
            {
                error = "invalid-definitions: " + ex.Message;
                register("invalid-definitions");
            }
            ready();
        }

        void Install(CreatureDef[] definitions)
        {
            clear();
            foreach (var definition in definitions) define(definition);
        }
    }
}
