/*
 * Accepts a slow effect only when the server sends it for a known elite creature within reach and
 * one of four mutations matches the requested factor and duration exactly; also clamps factor and
 * seconds to safe ranges.
 */
using System.Collections.Generic;
using CyriBex.Creatures.Content;

namespace CyriBex.Creatures
{
    public static class SlowDeliveryRules
    {
        public const float MaxFactor=0.99f,MaxSeconds=8f;
        public const float MaxCreatureDistance=48f;
        static readonly string[] Effects={"M4","M28","M73","M83"};

        /// <summary>
        /// Players and tamed creatures never count as a creature source.
        /// </summary>
        public static bool IsCreatureSource(bool hasCharacter,bool isPlayer,bool tamed=false){return hasCharacter && !isPlayer && !tamed;}

            /// <summary>
            /// Same check, with the matching mutation id discarded.
            /// </summary>
            public static bool TryDelivery(long sender,long serverId,bool nonPlayerCreature,long owner,bool elite,IList<string> activeMutations,float distanceSqr,
                float requestedFactor,float requestedSeconds,out float factor,out float seconds){string origin;return TryDelivery(sender,serverId,nonPlayerCreature,owner,elite,activeMutations,distanceSqr,requestedFactor,requestedSeconds,out factor,out seconds,out origin);}
            public static bool TryDelivery(long sender,long serverId,bool nonPlayerCreature,long owner,bool elite,IList<string> activeMutations,float distanceSqr,
                float requestedFactor,float requestedSeconds,out float factor,out float seconds,out string origin)
        {
            factor=seconds=0f;
                origin=null;
            // Non-elite creatures and deliveries that fail the sender and range check are refused
            // before any mutation is looked at.
            if(!elite || !AcceptDelivery(sender,serverId,nonPlayerCreature,owner,distanceSqr))return false;
            // Mutations are tried in the listed order, and the first full match sets origin.
            foreach(var id in Effects) if(MutationRules.Has(activeMutations,id))
            {
                var def=MutationCatalog.Get(id);
                // M73 takes its duration from C and its radius from B; the others take duration
                // from B and reach 48.
                float stretch=id=="M73"?def.C:def.B;
                float radius=id=="M73"?def.B:id=="M83"?MaxCreatureDistance:MaxCreatureDistance;
                // Factor and seconds are compared exactly, so the sender must pass the catalog
                // values unchanged; a NaN distance fails the range test.
                if(requestedFactor!=def.A || requestedSeconds!=stretch || !(distanceSqr>=0f && distanceSqr<=radius*radius))continue;
                origin=id;
                factor=def.A;
                seconds=stretch;
                return true;
            }
            return false;
        }

        // Only the server may deliver, and only for a known creature within reach.
        public static bool AcceptDelivery(long sender,long serverId,bool creatureKnown,long creatureOwner,float creatureDistanceSqr)
        {
            // A zero sender or server id is never accepted.
            return sender!=0 && creatureKnown && creatureDistanceSqr>=0f && creatureDistanceSqr<=MaxCreatureDistance*MaxCreatureDistance
                && serverId!=0 && sender==serverId;
        }

        /// <summary>
        /// ClampFactor(1.5) gives 0.99 and -1 or NaN gives 0; ClampSeconds(12) gives 8.
        /// </summary>
        public static float ClampFactor(float factor){return float.IsNaN(factor)||factor<=0f?0f:(factor>MaxFactor?MaxFactor:factor);}
        public static float ClampSeconds(float seconds){return float.IsNaN(seconds)||seconds<=0f?0f:(seconds>MaxSeconds?MaxSeconds:seconds);}
    }
}
