/*
 * Guards routed packets with Harmony patches on ZNet and ZRoutedRpc. Init hashes the method names
 * listed in RoutedGuardRules; each arriving packet's header is peeked, and a guarded packet is
 * dropped while the creature session is not allowed (RPC_SpawnBoss excepted) or, on the server,
 * when its claimed sender does not match the peer it arrived from. CreatureSession is reset when
 * ZNet awakes and after StopAll, and outgoing routed calls that MaySend refuses are not sent.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    // A client packet is discarded when its sender is not its connection, and only when one
    // can be named at all.
    internal static class RoutedGuard
    {
        static readonly HashSet<int> Guarded=new HashSet<int>();

        public static void Init()
        {
            // Stored as stable hashes because the packet carries the method hash, not its name.
            foreach(var method in RoutedGuardRules.Methods) Guarded.Add(method.GetStableHashCode());
            var harmony=new Harmony("miteren.cyribex.creatures.routedguard");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony,"creatures routed sender guard");
            // Registers a Ledger entry whose action empties the guarded hash set.
            Ledger.Add("creatures routed sender guard state",()=>{Guarded.Clear();});
        }

        // Reads the sender and method hash without moving the package's position.
        static bool Peek(ZPackage pkg,out int hash,out long claimed)
        {
            hash=0;claimed=0L;
            if(pkg==null)return false;
            // The start position is restored in the finally block, so the original handler reads
            // the packet from the same place even when a read throws.
            int start=pkg.GetPos();
            // Fewer than a full header left means the packet is not peeked and is passed through
            // untouched.
            if(!RoutedGuardRules.Peekable(pkg.Size(),start))return false;
            try
            {
                pkg.ReadLong();              // message id
                claimed=pkg.ReadLong();      // sender
                pkg.ReadLong();              // target peer
                pkg.ReadLong();              // target ZDO user
                pkg.ReadUInt();              // target ZDO id
                hash=pkg.ReadInt();          // method hash
                return true;
            }
            catch(Exception){return false;}
            finally{pkg.SetPos(start);}
        }

        static class Patches
        {
          [HarmonyPatch(typeof(ZNet),"Awake"),HarmonyPrefix,HarmonyPriority(Priority.First)]
          static void Starting(){CreatureSession.Reset();}
          [HarmonyPatch(typeof(ZNet),"StopAll"),HarmonyPostfix]
          static void Stopped(){CreatureSession.Reset();}
          [HarmonyPatch(typeof(ZRoutedRpc),nameof(ZRoutedRpc.InvokeRoutedRPC),new[]{typeof(long),typeof(ZDOID),typeof(string),typeof(object[])}),HarmonyPrefix]
          static bool Sending(string methodName,bool __runOriginal=true)
          {return __runOriginal && Content.CreatureSessionRules.MaySend(CreatureSession.Allowed,methodName);}

          [HarmonyPatch(typeof(ZRoutedRpc),"RPC_RoutedRPC"),HarmonyPrefix,HarmonyPriority(Priority.First)]
        static bool RoutedPre(ZRoutedRpc __instance,ZRpc rpc,ZPackage pkg,bool __runOriginal = true)
        {
            // When another prefix has already skipped the original, this one keeps it skipped.
            if(!__runOriginal)return false;
            // Unreadable headers and unguarded methods go through unchanged.
            if(!Peek(pkg,out var hash,out var claimed) || !Guarded.Contains(hash))return true;
            // While the session is not allowed, every guarded packet but RPC_SpawnBoss is dropped,
            // on clients as well as the server.
            if(!CreatureSession.Allowed && hash!="RPC_SpawnBoss".GetStableHashCode())return false;
            // The sender check runs only on the server.
            if(__instance==null || !__instance.m_server)return true;
            if(RoutedSenderRules.Authentic(true ,claimed ,RoutedSender.ArrivalPeer(__instance ,rpc)))return true;
            MwLog.Debug("creatures packet dropped: sender does not match its connection");
            return false;
        }
        }
    }
}
