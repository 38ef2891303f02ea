/*
 * Read-only wrapper for one page of items plus the total row count. TotalRows does not depend on
 * Page; for example, a page can hold 20 items out of 135 rows.
 */
using System.Collections.Generic;

namespace SimsServiceHost.Model
{
    public class PagingResult<T>
    {
        private readonly IEnumerable<T> _page;
        private readonly int _totalRows;

        public PagingResult(IEnumerable<T> page, int totalRows)
        {
            _page = page;
            _totalRows = totalRows;
        }

        public IEnumerable<T> Page
        {
            get
            {
                return _page;
            }
        }

        public int TotalRows
        {
            get
            {
                return _totalRows;
            }
        }
    }
}
