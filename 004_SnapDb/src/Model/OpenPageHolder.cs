/*
 * Caches page streams by address. Pages whose PageAction is None sit in a linked list ordered by
 * last access, oldest at the front. Pages with any other action are kept only in the index and
 * never evicted by pruning; DirtyPages returns those marked Create, Delete, Write or Restore.
 * Adding a read page while the list holds MaxReadCount entries triggers a prune down to
 * TargetReadCount. TryGetValue refreshes a read page's position and drops pages from the list once
 * their action is no longer None.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SnapDb.Model.Pages;

namespace SnapDb.Model
{
    internal class OpenPageHolder
    {
        /// <summary>
        /// Pruning starts at 256 listed read pages and trims the list to 128.
        /// </summary>
        internal const int MaxReadCount = 256;
        internal const int TargetReadCount = 128;

        [DebuggerDisplay("{Address} {PageStream.PageAction}")]
        private class PageHolderNode
        {
            public long Address;
            public PageStream PageStream;
            /// <summary>
            /// Null when the page is not in the read list.
            /// </summary>
            public LinkedListNode<PageHolderNode> ReadPageNode;
        }

        private readonly Dictionary<long, PageHolderNode> _pageIndex = new Dictionary<long, PageHolderNode>();
        private readonly LinkedList<PageHolderNode> _readPageList = new LinkedList<PageHolderNode>();

        /// <summary>
        /// Pages whose action is None, or any action not named here, are left out.
        /// </summary>
        public IEnumerable<PageStream> DirtyPages => _pageIndex.Values
            .Select(x => x.PageStream)
            .Where(x =>
                x.PageAction == PageAction.Create || x.PageAction == PageAction.Delete
                                                  || x.PageAction == PageAction.Write ||
                                                  x.PageAction == PageAction.Restore);

        internal int ReadPageCount => _readPageList.Count;

        public bool TryGetValue(long address, out PageStream value)
        {
            if (_pageIndex.TryGetValue(address, out var pageHolder))
            {
                if (pageHolder.ReadPageNode != null)
                {
                    // A page that changed from None to another action since it was listed leaves
                    // the list, so pruning cannot evict it.
                    if (pageHolder.PageStream.PageAction != PageAction.None)
                    {
                        _readPageList.Remove(pageHolder.ReadPageNode);
                        pageHolder.ReadPageNode = null;
                    }
                    else
                    {
                        _readPageList.Remove(pageHolder.ReadPageNode);
                        // Moving the node to the end marks it as the most recently used.
                        pageHolder.ReadPageNode = _readPageList.AddLast(pageHolder);
                    }
                }
                else if (pageHolder.PageStream.PageAction == PageAction.None)
                {
                    // A page that was stored without a list node, for example by EnsurePage, joins
                    // the list once it is read while its action is None.
                    pageHolder.ReadPageNode = _readPageList.AddLast(pageHolder);
                }

                value = pageHolder.PageStream;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public bool Remove(long address)
        {
            if (!_pageIndex.TryGetValue(address, out var holder))
            {
                return false;
            }

            // force=true drops the page from the index whatever its action.
            Remove(holder, true);
            return true;
        }

        public void Clear()
        {
            _pageIndex.Clear();
            _readPageList.Clear();
        }

        public void Add(long address, PageStream value)
        {
            // Only adding a read page can trigger pruning. Adding a page with another action never
            // does.
            if (value.PageAction == PageAction.None)
            {
                if (_readPageList.Count >= MaxReadCount)
                {
                    PruneReadPageCache();
                }
            }

            var holder = new PageHolderNode {Address = address, PageStream = value};
            _pageIndex[address] = holder;
            if (value.PageAction == PageAction.None)
            {
                holder.ReadPageNode = _readPageList.AddLast(holder);
            }
        }

        public void EnsurePage(PageStream value)
        {
            // Stores the page without linking it into the read list. An existing holder at the
            // address is left unchanged.
            if (!_pageIndex.TryGetValue(value.Address, out var holder))
            {
                holder = new PageHolderNode {Address = value.Address, PageStream = value};
                _pageIndex[value.Address] = holder;
            }
        }

        private void PruneReadPageCache()
        {
            //walk from front to back on cache
            //remove if not actually a read page
            //if above target, remove from cache
            LinkedListNode<PageHolderNode> node = _readPageList.First;
            // Trace: with 256 listed read pages, nodes are removed from the front while the count
            // exceeds 128. That removes the 128 oldest and keeps the 128 newest. Unlinking
            // non-None pages also lowers the count.
            while (node != null)
            {
                LinkedListNode<PageHolderNode> next = node.Next;

                if (node.Value.PageStream.PageAction != PageAction.None)
                {
                    _readPageList.Remove(node);
                    node.Value.ReadPageNode = null;
                }
                else if (_readPageList.Count > TargetReadCount)
                {
                    // With force=false, the index entry is removed only if the page's action is
                    // still None.
                    Remove(node.Value, false);
                }

                node = next;
            }
        }

        private void Remove(PageHolderNode holder, bool force)
        {
            if (holder.ReadPageNode != null)
            {
                _readPageList.Remove(holder.ReadPageNode);
                holder.ReadPageNode = null;
            }

            // Looks up by address and removes whichever holder is currently indexed there.
            if (_pageIndex.TryGetValue(holder.Address, out var actualNode))
            {
                if (force || actualNode.PageStream.PageAction == PageAction.None)
                {
                    _pageIndex.Remove(holder.Address);
                }
            }
        }
    }
}
