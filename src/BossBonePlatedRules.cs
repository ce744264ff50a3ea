/*
 * Scales plated-armour damage components in place, weakening slash and pierce and strengthening
 * blunt, so 10 slash becomes 6.
 */
using BepInEx;
using UnityEngine;

namespace CyriBex.Creatures
{
	public static class BossBonePlatedRules
	{
		// Slashes and pierces answer at sixty percent, blunt hits at one and four tenths.
		public static void Scale(ref float slash, ref float pierce, ref float blunt)
		{
			slash *= 0.6f;
			pierce *= 0.6f;
			blunt *= 1.4f;
		}
	}
}
