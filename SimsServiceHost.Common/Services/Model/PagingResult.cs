/*
 * Serializable pairing of one page of items with a total row count, both stored as passed in; the
 * count is not worked out from the page.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class PagingResult<T>
    {
        [DataMember]
        readonly IEnumerable<T> _page;

        [DataMember]
        private readonly int _totalRows;

        public PagingResult(IEnumerable<T> page, int totalRows)
        {
            _page = page;
            _totalRows = totalRows;
        }

        public IEnumerable<T> Page { get { return _page; } }
        public int TotalRows { get { return _totalRows; } }
    }
}
