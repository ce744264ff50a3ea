/*
 * Keeps weak references to the lists it filled, so they can still be garbage-collected. Register
 * drops dead references, tracks each list once and adds only templates not already present; Clear
 * removes the templates from every live list and then forgets all of them.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Adds template entries to lists, remembers those lists weakly, and takes the entries
    // out of them again on Clear.
    public sealed class TemplateListRules<T>
    {
        readonly List<WeakReference<List<T>>> _lists=new List<WeakReference<List<T>>>();
        public int TrackedCount{get{return _lists.Count;}}

        public void Register(List<T> list,IEnumerable<T> templates)
        {
            if(list==null)return;
            bool tracked=false;
            // Runs backwards so RemoveAt does not skip the next entry.
            for(int i=_lists.Count-1;i>=0;i--)
            {
                List<T> existing;
                if(!_lists[i].TryGetTarget(out existing))_lists.RemoveAt(i);
                else if(ReferenceEquals(existing ,list))tracked=true;
            }
            // Registering the same list again adds no second reference.
            if(!tracked)_lists.Add(new WeakReference<List<T>>(list));
            foreach(T template in templates)
                if(!list.Contains(template))list.Add(template);
        }

        public void Clear(IEnumerable<T> templates)
        {
            foreach(var tracked in _lists)
            {
                List<T> list;
                if(!tracked.TryGetTarget(out list))continue;
                // List.Remove takes out the first equal entry of each template.
                foreach(T template in templates)list.Remove(template);
            }
            // After Clear nothing is tracked, so lists must be registered again to be cleaned
            // later.
            _lists.Clear();
        }
    }
}
