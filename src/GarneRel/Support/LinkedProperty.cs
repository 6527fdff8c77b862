/*
 * Maps source property names to sets of dependent names; when the parent raises PropertyChanged
 * for a source, raise receives the sender and that source's dependents. Enumeration yields one
 * pair per link.
 */
using System;
using System.ComponentModel;

namespace Zalmerix.Support
{
    using System.Collections.Generic;
    using System.Linq;

    public class LinkedProperty : IEnumerable<KeyValuePair<string, string>>
    {
        private Dictionary<string, HashSet<string>> links = new Dictionary<string, HashSet<string>>();

        public LinkedProperty(INotifyPropertyChanged parent, object sender, Action<object, IEnumerable<string>> raise)
        {
            // Lookup happens at event time, so links added after construction still fire.
            parent.PropertyChanged += (o, e) => {
                if (links.TryGetValue(e.PropertyName, out var list))
                {
                    raise(sender, list);
                }
            };
        }

        public void Add(string srcName, string dstName)
        {
            if (!links.ContainsKey(srcName))
            {
                links.Add(srcName, new HashSet<string>());
            }
            // The set drops repeated pairs, so each dependent appears once per source.
            links[srcName].Add(dstName);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            => links.SelectMany(x => x.Value, (x, y) => new KeyValuePair<string, string>(x.Key, y)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
