/*
 * What CreatureDefinitionLife needs from the plug-in: session and world state, opening and closing
 * the definitions channel, reading, committing and publishing the local payload, defining and
 * building creatures, and warnings. CreatureDefs.Host gives it the plug-in's statics.
 */
namespace CyriBex.Creatures.Content
{
    public interface ICreatureDefinitionHost
    {
        bool Allowed { get; }
        bool Server { get; }
        bool WorldLoaded { get; }
        bool Authority { get; }
        void Open();
        void Close();
        string ReadLocal();
        void Commit(string payload);
        bool Publish(string payload);
        void ClearDefinitions();
        void Define(CreatureDef definition);
        void RegisterTable(string fingerprint);
        void BuildRequired(string name);
        string Preflight(CreatureDef[] definitions);
        void Warn(string message);
        void WarnOnce(string key, string message);
        void StopServer();
    }
}
