// Stand-in for the CyriBex.Core server blob channels (ServerBlobs, ServerBlobChannel): one player who is also the server, so a set blob is received at once.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public sealed class ServerBlobChannel : IDisposable
    {
        internal ServerBlobChannel(string module, string name, int maxBytes, bool keep) { Module = module; Name = name; MaxBytes = maxBytes; Keep = keep; }

        public string Module { get; }
        public string Name { get; }
        public int MaxBytes { get; }
        public bool Keep { get; }
        public string Value { get; private set; }
        public bool IsAuthority => true;
        public bool FromServer => true;
        public event Action<string> Received;
        public event Action<bool> SourceOfTruthChanged;

        public bool TrySet(string blob)
        {
            if (blob == null || System.Text.Encoding.UTF8.GetByteCount(blob) > MaxBytes) return false;
            Value = blob;
            Received?.Invoke(blob);
            return true;
        }

        internal void SourceChanged() => SourceOfTruthChanged?.Invoke(IsAuthority);

        public void Dispose() => ServerBlobs.Channels.Remove(Module + "/" + Name);
    }

    public static class ServerBlobs
    {
        internal static readonly Dictionary<string, ServerBlobChannel> Channels = new Dictionary<string, ServerBlobChannel>(StringComparer.Ordinal);

        public static ServerBlobChannel Register(string module, string name, int maxBytes, bool keep = false)
        {
            var channel = new ServerBlobChannel(module, name, maxBytes, keep);
            Channels[module + "/" + name] = channel;
            return channel;
        }
    }
}
