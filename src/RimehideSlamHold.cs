/*
 * Holds the set of creatures between Begin and End calls. Duplicate Begin calls are ignored, and
 * Holds tests membership in the set.
 */
namespace CyriBex.Creatures;

using System.Collections.Generic;

public sealed class RimehideSlamHold<T> {
	private readonly HashSet<T> held = new HashSet<T>();
	public bool Any { get { return held.Count > 0; } }
	public void Begin(T creature) { held.Add(creature); }
	public void End(T creature) { held.Remove(creature); }
	public void Clear() { held.Clear(); }
	public bool Holds(T creature) { return held.Count > 0 && held.Contains(creature); }
}
