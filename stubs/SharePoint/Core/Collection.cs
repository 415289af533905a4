// Stands in for SharePoint's SPBaseCollection, the base of its collections: the items that a collection holds (or makes
// afresh on each read), counted and enumerated.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public abstract class SPBaseCollection<T> : IEnumerable<T>
    {
        readonly Func<List<T>> items;
        internal SPBaseCollection(List<T> list) : this(() => list) { }
        internal SPBaseCollection(Func<List<T>> items) { this.items = items; }
        internal List<T> All => items();
        public int Count => All.Count;
        public IEnumerator<T> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
