/*
 * Walks a chain of transaction-log pages, starting at a root page, and hands out the page address
 * of each entry whose action is Delete or StillDeleted. The current page and its entry enumerator
 * are kept between calls, so each call resumes right after the last address returned. When a page
 * runs out of entries, the next page is read through the table using NextPageAddress.
 * IterateAllRemaining lazily drains whatever the chain still holds.
 */
using System.Collections.Generic;
using SnapDb.Model.Pages;

namespace SnapDb.Model
{
    /// <summary>
    ///     Iterator to get pages that were directly deleted.
    /// </summary>
    internal class DeletedPagesIterator
    {
        private readonly Table _table;
        /// <summary>
        /// Enumerator over the current page's entries. It becomes null once the chain is exhausted.
        /// </summary>
        private IEnumerator<TransactionLogEntry> _currentEnumerator;
        private BaseTransactionLogPage _currentPage;

        public DeletedPagesIterator(RootPage rootPage, Table table)
        {
            _table = table;
            _currentPage = rootPage;
            _currentEnumerator = rootPage.Entries.GetEnumerator();
        }

        public bool TryGetDeletedPageAddress(out long address)
        {
            // After the last page, _currentPage stays null, so every later call returns false at
            // once.
            while (_currentPage != null)
            {
                while (_currentEnumerator.MoveNext())
                {
                    var entry = _currentEnumerator.Current;
                    if (entry.PageAction == PageAction.Delete || entry.PageAction == PageAction.StillDeleted)
                    {
                        address = entry.PageAddress;
                        return true;
                    }
                }

                // A next address of zero or below ends the chain.
                if (_currentPage.NextPageAddress > 0)
                {
                    _currentPage =
                        _table.ReadPage<TransactionLogPage>(_currentPage.NextPageAddress, true, false, false);

                    // A broken link raises an exception instead of silently ending the iteration.
                    if (_currentPage == null)
                    {
                        throw new SnapDbException(
                            "NextPageAddress for transaction log points to page that cannot be read.");
                    }

                    _currentEnumerator = _currentPage.Entries.GetEnumerator();
                }
                else
                {
                    _currentPage = null;
                    _currentEnumerator = null;
                }
            }

            address = 0;
            return false;
        }

        /// <summary>
        /// Continues from the shared position, so addresses already taken through
        /// TryGetDeletedPageAddress are not yielded again.
        /// </summary>
        public IEnumerable<long> IterateAllRemaining()
        {
            while (true)
            {
                if (TryGetDeletedPageAddress(out var value))
                {
                    yield return value;
                    continue;
                }

                yield break;
            }
        }
    }
}
