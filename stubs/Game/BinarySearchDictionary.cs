// Stand-in for the game's BinarySearchDictionary collection (the host game is not here).
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
{
    public BinarySearchDictionary() { }
    public BinarySearchDictionary(IDictionary<TKey, TValue> source) : base(source) { }
}
