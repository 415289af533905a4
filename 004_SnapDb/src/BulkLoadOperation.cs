using System;
using System.Collections.Generic;
using System.Linq;
using SnapDb.Model;
using SnapDb.Model.Pages;
using SnapDb.Utils;

namespace SnapDb
{
    /// <summary>
    /// Builds the tree bottom-up from keys supplied in strictly ascending order: one open leaf page
    /// plus one open internal page per level, where level 0 sits directly above the leaves.
    /// </summary>
    public sealed class BulkLoadOperation<TKey, TValue> : IBulkLoadOperation<TKey, TValue>, IDisposable
    {
        /// <summary>
        /// Index is the level above the leaves; the last element is the current root once any
        /// internal page exists.
        /// </summary>
        private readonly List<InternalNodePage> _internalNodePages = new List<InternalNodePage>();
        private readonly Table _table;

        private readonly TypeConverter _typeConverter;
        private readonly Action? _onCommitted;

        private LeafNodePage? _currentLeafPage;
        private byte[]? _lastKey;
        private bool _committed;
        private bool _disposed;
        private static readonly TimeSpan InitialLockTimeout = TimeSpan.FromSeconds(5);

        internal BulkLoadOperation(Table table, TypeConverter typeConverter, Action? onCommitted = null)
        {
            try
            {
                // The write lock is taken before the emptiness check, so no other writer can add rows
                // between the check and the load.
                if (!table.TryPromoteToWrite(InitialLockTimeout))
                {
                    throw new SnapDbException($"Cannot begin Bulk Load operation for table {table.TableName} because the table is already write locked.");
                }

                // Appending to the rightmost leaf is only valid when nothing already sits in the tree.
                if (table.GetAll(EnumerationOptions.Default).Any())
                {
                    throw new SnapDbException($"Cannot begin Bulk Load on table {table.TableName} because it is not empty.");
                }
            }
            catch
            {
                // No operation is made, so no Dispose would release the table and its write lock.
                table.Dispose();
                throw;
            }

            _table = table;
            _typeConverter = typeConverter;
            _onCommitted = onCommitted;
        }


        public void Add(TKey key, TValue value)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(BulkLoadOperation<TKey, TValue>));
            }

            if (_committed)
            {
                throw new SnapDbException("Cannot continue adding to a BulkLoad operation once it has been committed.");
            }

            var keyBytes = _typeConverter.GetBytes(key);

            // Comparing the serialized bytes means ordering follows byte order, not the natural
            // order of TKey; an equal key is rejected as a duplicate.
            if (_lastKey is not null && keyBytes.CompareTo(_lastKey) <= 0)
            {
                throw new SnapDbException("When Bulk Loading, items must be added in ascending key order and each key must be unique.");
            }

            var valueBytes = _typeConverter.GetBytes(value);
            var newEntry = CreateLeafNodeEntry(keyBytes, valueBytes);

            AddToLeafPage(newEntry);

            _lastKey = keyBytes;

            // The row count is updated per entry, so it stays in step even if the load is never
            // committed.
            _table.GetRoot().OnRowAdded();
        }

        public void Commit()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(BulkLoadOperation<TKey, TValue>));
            }

            // close all pages so they are ready to commit
            if (_currentLeafPage is not null)
            {
                // Pages still being filled are only closed here, so they must be closed before the
                // table commit writes them.
                _table.ClosePage(_currentLeafPage.Address, true);
            }

            foreach (var internalNodePage in _internalNodePages)
            {
                _table.ClosePage(internalNodePage.Address, true);
            }

            _table.Commit();
            // Set only after the table commit returns, so a failed commit still allows Add to be
            // called.
            _committed = true;
            _onCommitted?.Invoke();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Disposing releases the table, including the write lock taken in the constructor.
            _table.Dispose();
            _disposed = true;
        }

        private LeafNodeEntry CreateLeafNodeEntry(byte[] keyBytes, byte[] valueBytes)
        {
            var entry = _table.CreateLeafNodeEntry(keyBytes, valueBytes, null);

            // if paged out, the first 8 bytes of the value will indicate the address of the page
            if (entry.Key.IsPagedOut)
            {
                // Overflow content pages are finished as soon as the entry is created, because the
                // builder never returns to them.
                CloseContentPages(BitConverter.ToInt64(entry.Key.Content, 0));
            }

            if (entry.Value.IsPagedOut)
            {
                CloseContentPages(BitConverter.ToInt64(entry.Value.Content, 0));
            }

            return entry;
        }

        private void CloseContentPages(long address)
        {
            var contentPage = _table.ReadPage<ContentPage>(address, false, false, false);
            while (contentPage is not null)
            {
                _table.ClosePage(contentPage.Address, true);
                // A next address of zero or less ends the chain.
                contentPage = contentPage.NextPageAddress > 0 ? _table.ReadPage<ContentPage>(contentPage.NextPageAddress, false, false, false) : null;
            }
        }

        private void AddToLeafPage(LeafNodeEntry newEntry)
        {
            // if we have no currentLeaf, or the current leaf is full
            if (_currentLeafPage is null || _currentLeafPage.AddLast(newEntry) == -1)
            {
                LeafNodePage? newNode = null;

                // if there is an existing page
                if (_currentLeafPage is not null)
                {
                    _table.ClosePage(_currentLeafPage.Address, true);

                    // if there are no internal nodes
                    if (_internalNodePages.Count == 0)
                    {
                        // add a null thingy to the internal
                        var internalNodeEntry = new InternalNodeEntry(new ContentEntry(), new PagePointer(_table.TransactionNumber, _currentLeafPage.Address));
                        // The first internal page's leftmost pointer carries an empty key, so it
                        // covers every key lower than the next separator.
                        AddToInternalNode(0, internalNodeEntry);
                    }
                }
                else
                {
                    // potentially a leaf node on the root node already exists, because we're not in transaction during bulk load
                    var rootNodeAddress = _table.GetRoot().RootNode.GetCurrentAddress(_table.TransactionNumber);
                    // The root may already point at an empty leaf; reusing it avoids leaving that
                    // page orphaned.
                    if (rootNodeAddress > 0)
                    {

                        if (_table.ReadPage<Page>(rootNodeAddress, false, false, false) is { } page)
                        {
                            if ((newNode = page as LeafNodePage) == null)
                            {
                                throw new SnapDbException("Internal Error: Expected Leaf page on root node but found " + page.GetType().Name + ".");
                            }
                        }

                    }
                }

                

                // create the new leaf page
                _currentLeafPage = newNode ?? new LeafNodePage(_table.GetNewPage(), _table.TransactionNumber, _table);

                if (_internalNodePages.Count > 0)
                {
                    // The first key of the new leaf becomes its separator in the parent.
                    var internalNewEntry = new InternalNodeEntry(_table.CopyContent(newEntry.Key), new PagePointer(_table.TransactionNumber, _currentLeafPage.Address));
                    AddToInternalNode(0, internalNewEntry);
                }
                else
                {
                    // With no internal level yet, the single leaf is itself the root.
                    _table.GetRoot().WriteNewRootNode(_table.TransactionNumber, _currentLeafPage.Address);
                }

                var index = _currentLeafPage.AddLast(newEntry);

                if (index == -1)
                {
                    // A fresh, empty page that cannot hold one entry means the entry is larger
                    // than a page.
                    throw new SnapDbException("Internal Error: New node page cannot accomodate new entry.");
                }
            }
        }

        private void AddToInternalNode(int index, InternalNodeEntry entry)
        {
            // Levels are created one at a time, so the caller can be at most one level above the
            // current top.
            if (index > _internalNodePages.Count)
            {
                throw new SnapDbException("Internal Error: Attempt to add to older generation internal node than what currently exists.");
            }
            
            // check if we're inserting only into root
            if (index == _internalNodePages.Count)
            {
                // this means we need to create a new internal page and it's the first
                var firstPage = new InternalNodePage(_table.GetNewPage(), _table.TransactionNumber, _table);
                _internalNodePages.Add(firstPage);

                // set that as the new root
                _table.GetRoot().WriteNewRootNode(_table.TransactionNumber, firstPage.Address);

                // adjust the entry so the key doesn't start shifting down
                entry = new InternalNodeEntry(new ContentEntry(), entry.PagePointer);
            }

            

            var node = _internalNodePages[index];
            var position = node.AddLast(entry);

            // if page is full
            if (position == -1)
            {
                // finalize the last node
                _table.ClosePage(node.Address, true);

                // Splitting the top page needs a new level above it, whose first entry points at
                // the full page.
                if (index == _internalNodePages.Count - 1)
                {
                    AddToInternalNode(index + 1, new InternalNodeEntry(new ContentEntry(), new PagePointer(_table.TransactionNumber, node.Address)));
                }

                var newInternalNodePage = new InternalNodePage(_table.GetNewPage(), _table.TransactionNumber, _table);
                _internalNodePages[index] = newInternalNodePage;

                // The separator for the replacement page is promoted one level up, recursing when
                // that level is also full.
                AddToInternalNode(index + 1, new InternalNodeEntry(entry.Key, new PagePointer(_table.TransactionNumber, newInternalNodePage.Address)));

                // The key has moved to the parent, so the entry becomes the empty-keyed leftmost
                // pointer of the new page.
                entry = new InternalNodeEntry(new ContentEntry(), entry.PagePointer);

                position = newInternalNodePage.AddLast(entry);

                if (position == -1)
                {
                    throw new SnapDbException("New internal page cannot accomodate new internal node entry.");
                }

            }



        }
    }
}
