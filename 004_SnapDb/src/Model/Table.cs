using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SnapDb.Model.Pages;
using SnapDb.Storage;
using SnapDb.Transactions;
using SnapDb.Utils;

namespace SnapDb.Model;

/// <summary>
/// One transaction's view of a table file: a paged B+tree under the root page. Node and content
/// pages are copied on write; the root is rewritten in place on commit, after every other page, with
/// the new root node address in its PagePointer, so views of older transactions keep their tree.
/// Pages a commit frees are listed in the root's transaction log and handed out again by the next
/// writer once no open view can still reach them.
/// </summary>
internal sealed class Table : IDisposable
{
    internal static readonly TimeSpan WriteLockTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 4096 / 8 = 512: any longer content goes to content pages.
    /// </summary>
    private const int MaxInlineLength = Page.PageSize / 8;

    private readonly TableFile _file;
    private readonly SnapDbOptions _options;
    private readonly Transaction? _transaction;
    private readonly OpenPageHolder _pages = new OpenPageHolder();
    private readonly List<long> _freed = new List<long>();
    private RootPage _root = null!;
    private DeletedPagesIterator? _deleted;
    private bool _reuse;
    private bool _write;
    private long _nextAddress;

    public Table(TableFile file, string tableName, SnapDbOptions options, Transaction? transaction)
    {
        _file = file;
        _options = options;
        _transaction = transaction;
        TableName = tableName;
        // Attached so the file knows which views are open.
        file.Attach(this);
        Begin();
    }

    public string TableName { get; }
    public long TransactionNumber { get; private set; }

    /// <summary>
    /// The committed transaction whose tree this view reads.
    /// </summary>
    internal long ViewNumber { get; private set; }

    public int Count => _root.RowCount;

    public RootPage GetRoot() => _root;

    public void PromoteToWrite()
    {
        if (!TryPromoteToWrite(WriteLockTimeout))
        {
            throw new SnapDbException($"Timed out waiting for the write lock of table {TableName}.");
        }
    }

    /// <summary>
    /// Takes the table's write lock and moves to the newest committed tree, so no commit is lost.
    /// </summary>
    public bool TryPromoteToWrite(TimeSpan timeout)
    {
        // Once taken, the lock is held until End.
        if (_write)
        {
            return true;
        }

        if (!_file.WriteLock.TryEnter(_transaction!, timeout))
        {
            return false;
        }

        _write = true;
        // Begin reloads the root from the file after the lock is taken, so this write builds on
        // the newest commit. It also drops the pages cached so far and takes a new transaction
        // number.
        Begin();
        // Freed pages are handed out again only when AllViewsFrom allows it, since an older view
        // could still reach them.
        _reuse = _file.AllViewsFrom(ViewNumber, this);
        _deleted = new DeletedPagesIterator(_root, this);
        // Rounds the file length up to a whole page, and never below 4096: length 10000 gives
        // 12288, and length 0 gives 4096.
        _nextAddress = Math.Max(Page.PageSize, (_file.Length + Page.PageSize - 1) / Page.PageSize * Page.PageSize);
        return true;
    }

    public TableEntry? Get(byte[] key)
    {
        // Address 0 means an empty tree.
        var address = _root.RootNode.GetCurrentAddress(TransactionNumber);
        while (address > 0)
        {
            var page = ReadPage<Page>(address, false, false, false);
            if (page is LeafNodePage leaf)
            {
                var location = leaf.Find(key);
                return location.Exists ? new TableEntry(key, ReadContent(location.Entry.Value)) : null;
            }

            address = ((InternalNodePage)page!).FindChild(key).Entry.PagePointer.GetCurrentAddress(TransactionNumber);
        }

        return null;
    }

    public void Put(byte[] key, byte[] value)
    {
        PromoteToWrite();
        var path = new List<Page>();
        var locations = new List<NodeEntryLocation<InternalNodeEntry>>();
        var leaf = WritablePath(key, path, locations);
        var location = leaf.Find(key);
        // The replaced row's content pages are freed before the new content is stored.
        var entry = CreateLeafNodeEntry(key, value, location.Exists ? location.Entry : null);
        if (location.Exists)
        {
            // The old entry goes, and the new one is inserted at the same offset; its length may
            // differ.
            leaf.Remove(location.PageOffset, location.Length);
        }
        else
        {
            // Only a new key adds a row.
            _root.OnRowAdded();
        }

        Insert(path, locations, path.Count - 1, location.PageOffset, entry);
    }

    public TableEntry? Remove(byte[] key)
    {
        PromoteToWrite();
        // Looked up first, so a missing key copies no pages.
        if (Get(key) is not { } removed)
        {
            return null;
        }

        var path = new List<Page>();
        var locations = new List<NodeEntryLocation<InternalNodeEntry>>();
        var leaf = WritablePath(key, path, locations);
        var location = leaf.Find(key);
        FreeContent(location.Entry.Key);
        FreeContent(location.Entry.Value);
        leaf.Remove(location.PageOffset, location.Length);
        _root.OnRowRemoved();

        // Empty nodes leave the tree; an empty top node leaves the tree empty.
        for (var level = path.Count - 1; (path[level] as LeafNodePage)?.Count == 0 || (path[level] as InternalNodePage)?.Count == 0; level--)
        {
            FreePage(path[level].Stream);
            if (level == 0)
            {
                // The last row is gone, so the root pointer records an empty tree.
                _root.WriteNewRootNode(TransactionNumber, 0);
                break;
            }

            var parent = locations[level - 1];
            // The separator's key was copied into pages of its own, so it is freed together with
            // the entry.
            FreeContent(parent.Entry.Key);
            ((InternalNodePage)path[level - 1]).Remove(parent.PageOffset, parent.Length);
        }

        return removed;
    }

    public IEnumerable<TableEntry> GetAll(EnumerationOptions options)
    {
        return Walk(_root.RootNode.GetCurrentAddress(TransactionNumber), options);
    }

    public LeafNodeEntry CreateLeafNodeEntry(byte[] key, byte[] value, LeafNodeEntry? replacedEntry)
    {
        if (replacedEntry is { } replaced)
        {
            FreeContent(replaced.Key);
            FreeContent(replaced.Value);
        }

        var entry = new LeafNodeEntry(key, value);
        entry.Key = StoreContent(entry.Key);
        entry.Value = StoreContent(entry.Value);
        return entry;
    }

    /// <summary>
    /// The content in pages of its own, so a separator never shares a row's key pages.
    /// </summary>
    public ContentEntry CopyContent(ContentEntry content) => StoreContent(new ContentEntry(ReadContent(content)));

    public PageStream GetNewPage()
    {
        // Reuses a free page when allowed, and otherwise extends the file.
        return NewPageStream(_reuse && _deleted!.TryGetDeletedPageAddress(out var address) ? address : NextAddress());
    }

    /// <summary>
    /// Marks a page changed by hand (not through a copy) so the commit writes it.
    /// </summary>
    public void ClosePage(long address, bool modified)
    {
        // Only pages still marked Read are promoted; Create and Delete stay as they are.
        if (modified && _pages.TryGetValue(address, out var stream) && stream.PageAction == PageAction.Read)
        {
            stream.PageAction = PageAction.Write;
        }
    }

    /// <summary>
    /// Reads a page through the cache (noCache: straight from the file, not kept). forWrite gives a
    /// page this transaction may change: a page of an older transaction is copied to a new address
    /// and freed. A page deleted by this transaction is refused unless allowDeleted.
    /// </summary>
    public T? ReadPage<T>(long address, bool noCache, bool forWrite, bool allowDeleted) where T : Page
    {
        if (!_pages.TryGetValue(address, out var stream))
        {
            stream = new PageStream(address, _file.Read(address));
            var read = Page.Open(stream, this);
            read.Verify();
            // A page deleted by a commit at or before the view number is no longer part of this
            // view's tree.
            if (read.Header.DeletionTransactionNumber is > 0 and var deleted && deleted <= ViewNumber && !allowDeleted)
            {
                throw new ConcurrentWriteException($"Page {address} was deleted by transaction {deleted}.");
            }

            // Reads with noCache, such as the root and the old log pages, always come straight
            // from the file.
            if (!noCache)
            {
                _pages.Add(address, stream);
            }
        }

        if (stream.PageAction == PageAction.Delete && !allowDeleted)
        {
            throw new SnapDbException($"Internal Error: page {address} was deleted by this transaction.");
        }

        var page = Page.Open(stream, this);
        // Copy on write: a page from another transaction moves to a new address and the original
        // is freed. Reading the old address for write again then fails, so callers must repoint
        // the parent.
        if (forWrite && page.Header.CreationTransactionNumber != TransactionNumber)
        {
            var copy = GetNewPage();
            System.Buffer.BlockCopy(stream.Buffer, 0, copy.Buffer, 0, Page.PageSize);
            FreePage(stream);
            page = Page.Open(copy, this);
            // Stamped with this transaction, so later writes in it change the copy in place.
            page.Header = page.Header with { CreationTransactionNumber = TransactionNumber };
        }

        return page as T;
    }

    public byte[]? ReadContent(ContentEntry content)
    {
        if (!content.IsPagedOut)
        {
            return content.Content;
        }

        var bytes = new MemoryStream();
        // The content chain ends at address 0.
        for (var address = BitConverter.ToInt64(content.Content!); address > 0;)
        {
            var page = ReadPage<ContentPage>(address, false, false, false)!;
            bytes.Write(page.Data);
            address = page.NextPageAddress;
        }

        return bytes.ToArray();
    }

    public void Commit()
    {
        // A transaction that never wrote commits nothing; it only moves to a new view.
        if (_write)
        {
            WriteCommit();
        }

        // Releases the lock and starts again on the newest committed tree.
        End();
        Begin();
    }

    public void Rollback()
    {
        // Begin clears the cached pages, which discards every change made in this transaction.
        End();
        Begin();
    }

    public void Dispose()
    {
        End();
        _file.Detach(this);
    }

    private void Begin()
    {
        // Every Begin takes a new number, including the one after a commit or rollback.
        TransactionNumber = _options.TransactionNumberProvider.GetNextTransactionNumber();
        _pages.Clear();
        _freed.Clear();
        _deleted = null;
        _reuse = false;
        // An empty file gets a root in memory only; nothing is written until a commit.
        _root = _file.Length == 0
            ? new RootPage(new PageStream(0, new byte[Page.PageSize]), 0, this)
            : ReadPage<RootPage>(0, true, false, false) ?? throw new PageCorruptionException("Page 0 is not a root page.");
        // The view is the last committed transaction recorded in the container.
        ViewNumber = _root.Container.CurrentTransaction.TransactionNumber;
    }

    private void End()
    {
        if (_write)
        {
            _write = false;
            _file.WriteLock.Exit();
        }
    }

    /// <summary>
    /// The new log: pages freed now (Delete, with the old log's own pages) and free pages not
    /// reused (StillDeleted). All pages are written before the root, which makes the commit.
    /// </summary>
    private void WriteCommit()
    {
        var log = _freed.Select(x => new TransactionLogEntry(PageAction.Delete, x)).ToList();
        // The old log's own pages become free as well; they are read with noCache.
        for (var address = _root.NextPageAddress; address > 0; address = ReadPage<TransactionLogPage>(address, true, false, false)!.NextPageAddress)
        {
            log.Add(new TransactionLogEntry(PageAction.Delete, address));
        }

        // Free pages that were not handed out stay on the list as StillDeleted.
        var stillDeleted = _deleted!.IterateAllRemaining().ToList();
        var logPages = new List<TransactionLogPage>();
        // Adds log pages until every entry fits in the root plus the log pages.
        while (log.Count + stillDeleted.Count > _root.Capacity + logPages.Sum(x => x.Capacity))
        {
            var address = NextAddress();
            if (_reuse && stillDeleted.Count > 0)
            {
                // Takes back the NextAddress step and puts the log page on a free page instead.
                // That also removes one entry from the list still to fit.
                _nextAddress -= Page.PageSize;
                address = stillDeleted[^1];
                stillDeleted.RemoveAt(stillDeleted.Count - 1);
            }

            logPages.Add(new TransactionLogPage(NewPageStream(address), TransactionNumber, this));
        }

        log.AddRange(stillDeleted.Select(x => new TransactionLogEntry(PageAction.StillDeleted, x)));
        // Entries fill the root first, then each log page in order; the chain ends with 0.
        var next = _root.WriteEntries(log, 0);
        _root.NextPageAddress = logPages.Count > 0 ? logPages[0].Address : 0;
        for (var i = 0; i < logPages.Count; i++)
        {
            next = logPages[i].WriteEntries(log, next);
            logPages[i].NextPageAddress = i + 1 < logPages.Count ? logPages[i + 1].Address : 0;
        }

        // A snapshot, since opening a page view must not disturb the set being written.
        foreach (var stream in _pages.DirtyPages.ToList())
        {
            var page = Page.Open(stream, this);
            if (stream.PageAction == PageAction.Delete)
            {
                // A freed page keeps its bytes and only records which transaction deleted it.
                var header = page.Header;
                header.MarkDeleted(TransactionNumber);
                page.Header = header;
            }

            // Sealed after the last change to the page, so the checksum covers the final bytes.
            page.Seal();
            _file.Write(stream.Address, stream.Buffer);
        }

        // Every other page must be on disk before the root. Until the root is written, the old
        // root still points at the old tree.
        _file.Flush();
        var container = _root.Container;
        // Stores this transaction's number and row count in the container.
        container.Start(TransactionNumber, _root.RowCount);
        container.Commit(TransactionNumber);
        _root.Container = container;
        _root.Seal();
        // The root is rewritten in place, which is the moment of the commit.
        _file.Write(0, _root.Stream.Buffer);
        _file.Flush();
    }

    private long NextAddress()
    {
        // Returns the address before the increment.
        _nextAddress += Page.PageSize;
        return _nextAddress - Page.PageSize;
    }

    private PageStream NewPageStream(long address)
    {
        // Cached as Create, so the commit writes it.
        var stream = new PageStream(address, new byte[Page.PageSize]) { PageAction = PageAction.Create };
        _pages.Add(address, stream);
        return stream;
    }

    private void FreePage(PageStream stream)
    {
        stream.PageAction = PageAction.Delete;
        // Kept in the cache even if it was read with noCache, so the commit writes its deletion
        // mark.
        _pages.EnsurePage(stream);
        _freed.Add(stream.Address);
    }

    private ContentEntry StoreContent(ContentEntry content)
    {
        // Null content, short content and content already paged out are returned as they are: 512
        // bytes stay inline, 513 go to a content page.
        if (content.IsPagedOut || content.Content == null || content.Content.Length <= MaxInlineLength)
        {
            return content;
        }

        ContentPage? first = null, last = null;
        // Content of length L takes ceil(L / ContentPage.Capacity) pages, each linked to the next.
        for (var offset = 0; offset < content.Content.Length; offset += ContentPage.Capacity)
        {
            var page = new ContentPage(GetNewPage(), TransactionNumber, this);
            page.SetData(content.Content, offset, Math.Min(ContentPage.Capacity, content.Content.Length - offset));
            if (last != null)
            {
                last.NextPageAddress = page.Address;
            }

            first ??= page;
            last = page;
        }

        // The entry keeps only the first page's 8-byte address.
        return new ContentEntry(BitConverter.GetBytes(first!.Address), true);
    }

    private void FreeContent(ContentEntry content)
    {
        // Inline content owns no pages, so nothing is freed.
        for (var address = content.IsPagedOut ? BitConverter.ToInt64(content.Content!) : 0; address > 0;)
        {
            var page = ReadPage<ContentPage>(address, false, false, false)!;
            // The next address is read before the page is freed.
            address = page.NextPageAddress;
            FreePage(page.Stream);
        }
    }

    /// <summary>
    /// Every page from the root node down to the key's leaf, made writable; a copied page's new
    /// address goes into its parent's pointer (or the root's).
    /// </summary>
    private LeafNodePage WritablePath(byte[] key, List<Page> path, List<NodeEntryLocation<InternalNodeEntry>> locations)
    {
        var address = _root.RootNode.GetCurrentAddress(TransactionNumber);
        // An empty tree gets a new leaf, which becomes the root node.
        var page = address > 0 ? ReadPage<Page>(address, false, true, false)! : new LeafNodePage(GetNewPage(), TransactionNumber, this);
        // The page was copied or created, so the root pointer must follow it.
        if (page.Address != address)
        {
            _root.WriteNewRootNode(TransactionNumber, page.Address);
        }

        path.Add(page);
        while (page is InternalNodePage parent)
        {
            var location = parent.FindChild(key);
            address = location.Entry.PagePointer.GetCurrentAddress(TransactionNumber);
            page = ReadPage<Page>(address, false, true, false)!;
            if (page.Address != address)
            {
                // The parent is already writable, and a PagePointer keeps its length, so
                // overwriting it in place is allowed.
                location.Entry.PagePointer.WriteNewAddress(TransactionNumber, page.Address);
                parent.Overwrite(location.PageOffset, location.Entry);
            }

            // locations[i] is the entry in path[i] that leads to path[i + 1].
            locations.Add(location);
            path.Add(page);
        }

        return (LeafNodePage)page;
    }

    /// <summary>
    /// Inserts into the node at path[level]; a full node splits in two halves by size and its
    /// parent gets the right half's first key, a new top node being made above the old one.
    /// </summary>
    private void Insert<T>(List<Page> path, List<NodeEntryLocation<InternalNodeEntry>> locations, int level, int offset, T entry) where T : INodeEntry
    {
        var page = (NodePage<T>)path[level];
        if (page.Insert(offset, entry))
        {
            return;
        }

        var entries = page.Entries;
        // The new entry goes at its offset among the old entries, or at the end when none is at or
        // past it.
        var index = entries.FindIndex(x => x.PageOffset >= offset);
        entries.Insert(index < 0 ? entries.Count : index, entry);
        // Splits by bytes, and each half keeps at least one entry. With four entries of 100 bytes,
        // half is 200, and middle ends at 2.
        var half = entries.Sum(x => x.RequiredLength) / 2;
        var middle = 1;
        for (var size = entries[0].RequiredLength; middle < entries.Count - 1 && size + entries[middle].RequiredLength <= half; middle++)
        {
            size += entries[middle].RequiredLength;
        }

        // The left half keeps the old page and address, so the parent's pointer to it stays valid.
        var right = page.NewSibling();
        page.Reset(entries.Take(middle));
        right.Reset(entries.Skip(middle));
        // The separator key gets its own copy, so freeing the row's key never frees the
        // separator's pages.
        var separator = new InternalNodeEntry(CopyContent(entries[middle].Key), new PagePointer(TransactionNumber, right.Address));
        if (level > 0)
        {
            var parent = locations[level - 1];
            // Inserted right after the parent's entry for the page that split.
            Insert(path, locations, level - 1, parent.PageOffset + parent.Length, separator);
            return;
        }

        // The top node split: a new top node's first entry has an empty key and points at the old
        // page.
        var top = new InternalNodePage(GetNewPage(), TransactionNumber, this);
        top.AddLast(new InternalNodeEntry(new ContentEntry(), new PagePointer(TransactionNumber, page.Address)));
        top.AddLast(separator);
        _root.WriteNewRootNode(TransactionNumber, top.Address);
    }

    /// <summary>
    /// In-order walk, skipping subtrees outside the start and end keys.
    /// </summary>
    private IEnumerable<TableEntry> Walk(long address, EnumerationOptions options)
    {
        if (address <= 0)
        {
            yield break;
        }

        var page = ReadPage<Page>(address, false, false, false);
        if (page is InternalNodePage node)
        {
            var entries = node.Entries;
            var keys = entries.Select(x => ReadContent(x.Key)).ToList();
            var indexes = Enumerable.Range(0, entries.Count);
            foreach (var i in options.UseDescendingOrder ? indexes.Reverse() : indexes)
            {
                // Child i holds keys from keys[i] up to, but not including, keys[i + 1]. So it is
                // skipped when keys[i + 1] is at or below the start, or when keys[i] is above the
                // end. The first child's empty key is never compared with the end.
                if ((options.StartKey != null && i + 1 < keys.Count && keys[i + 1].CompareTo(options.StartKey) <= 0)
                    || (options.EndKey != null && i > 0 && keys[i].CompareTo(options.EndKey) > 0))
                {
                    continue;
                }

                foreach (var entry in Walk(entries[i].PagePointer.GetCurrentAddress(TransactionNumber), options))
                {
                    yield return entry;
                }
            }
        }
        else if (page is LeafNodePage leaf)
        {
            var entries = leaf.Entries;
            if (options.UseDescendingOrder)
            {
                // Entries returns a new list, so reversing it changes nothing in the page.
                entries.Reverse();
            }

            foreach (var entry in entries)
            {
                var key = ReadContent(entry.Key)!;
                // A null start or end key leaves that side unbounded.
                var start = options.StartKey == null ? 1 : key.CompareTo(options.StartKey);
                var end = options.EndKey == null ? -1 : key.CompareTo(options.EndKey);
                if ((start > 0 || (start == 0 && options.IncludeStartKey)) && (end < 0 || (end == 0 && options.IncludeEndKey)))
                {
                    yield return new TableEntry(key, ReadContent(entry.Value));
                }
            }
        }
    }
}
