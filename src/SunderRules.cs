/*
 * Bookkeeping for Sunder: a 45-second cooldown per victim with lazy pruning, a relay that spends
 * each source only once and refuses new entries when full, and a check that only accepts
 * deliveries sent by the server.
 */
using System;
using System.Collections.Generic;
using CyriBex.Creatures.Content;

namespace CyriBex.Creatures
{
    public sealed class SunderCooldownRules<T>
    {
        /// <summary>
        /// Bounds the table; once full, new victims are refused until earlier ones expire.
        /// </summary>
        public const int Capacity=16384;
        public const double Seconds=45d;
        readonly Dictionary<T,double> _until=new Dictionary<T,double>();
        readonly List<T> _expired=new List<T>();
        /// <summary>
        /// The earliest expiry still in the table; the full scan runs only when now reaches it.
        /// </summary>
        double _pruneAt=double.PositiveInfinity;

        // One cooldown per victim; expired ones are dropped once the earliest has run out.
        public bool TryGrant(T victim,double now)
        {
            // NaN or infinite times are refused, since they would give expiries that never compare
            // usefully.
            if(double.IsNaN(now) || double.IsInfinity(now))return false;
            if(now>=_pruneAt)
            {
                // The scan recomputes the earliest remaining expiry: with expiries 50 and 70, at
                // now 50 the first is dropped and the next scan waits for 70.
                _pruneAt=double.PositiveInfinity;
                foreach(var pair in _until)
                {
                    // Keys are collected first because the dictionary cannot be changed while it
                    // is enumerated.
                    if(now>=pair.Value)_expired.Add(pair.Key);
                    else if(pair.Value<_pruneAt)_pruneAt=pair.Value;
                }
                foreach(var victimKey in _expired)_until.Remove(victimKey);
                _expired.Clear();
            }
            // A victim still on cooldown is refused without its expiry being extended.
            if(_until.ContainsKey(victim) || _until.Count>=Capacity)return false;
            double expiresAt=now+Seconds;
            _until.Add(victim ,expiresAt);
            if(expiresAt<_pruneAt)_pruneAt=expiresAt;
            return true;
        }

        public void Clear()
        {
            _until.Clear();
            _expired.Clear();
            _pruneAt=double.PositiveInfinity;
        }
    }

    public sealed class SunderRelayRules<T>
    {
        public const int Capacity=16384;
        /// <summary>
        /// 150 metres squared.
        /// </summary>
        public const float RangeSquared=22500f;
        readonly HashSet<T> _consumed=new HashSet<T>();
        readonly SunderCooldownRules<T> _victims=new SunderCooldownRules<T>();
        readonly List<T> _destroyed=new List<T>();

         public bool TryConsume(T source,T victim,double now,
             bool requester,bool creature,bool mutation,bool victimAlive,bool eligible,float distanceSquared,
             Func<T,bool> permanentlyDestroyed=null,Action capacity=null)
        {
            // Every flag must hold; a NaN distance fails the range test.
            if(!requester || !creature || !mutation || !victimAlive || !eligible || !(distanceSquared>=0f && distanceSquared<=RangeSquared)
                || double.IsNaN(now) || double.IsInfinity(now))return false;
            // Each source is spent only once.
            if(_consumed.Contains(source))return false;
                // When full, sources that are gone for good are pruned if a callback was given; if
                // still full, the capacity callback runs and the request is refused without
                // spending anything.
                if(AtCapacity && permanentlyDestroyed!=null)Prune(permanentlyDestroyed);
                if(AtCapacity)
                {
                    if(capacity!=null)capacity();
                    return false;
                }
            // A victim still on cooldown leaves the source unspent.
            if(!_victims.TryGrant(victim ,now))return false;
            // Contains was checked above, so this adds the source and returns true.
            return _consumed.Add(source);
        }

        public bool AtCapacity{get{return _consumed.Count>=Capacity;}}

        void Prune(Func<T,bool> permanentlyDestroyed)
        {
            // Sources that are gone for good are forgotten to make room.
            foreach(var source in _consumed)if(permanentlyDestroyed(source))_destroyed.Add(source);
            // Removal waits until after the set is enumerated.
            foreach(var source in _destroyed)_consumed.Remove(source);
            _destroyed.Clear();
        }

        public void Clear()
        {
            _consumed.Clear();
            _victims.Clear();
            _destroyed.Clear();
        }
    }

    public static class SunderDeliveryRules
    {
        public const float Incoming=0.2f,Seconds=15f;
        public static bool Accept(long sender,long server,
            bool sourceIdentified,bool victimOwned,bool eligible)
        {
            // A server id of 0 never accepts.
            return server!=0L && sender==server && sourceIdentified && victimOwned && eligible;
        }
    }
}
