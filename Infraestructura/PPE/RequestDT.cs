using System.Collections.Generic;
using System.Linq;

namespace PPE.Utils
{
    /// <summary>
    /// A data-table page request: search text, paging, ordering by column and additional filters.
    /// </summary>
    public class RequestDT
    {
        public SearchDT search { get; set; } = new SearchDT();
        public int start { get; set; }
        public int length { get; set; }
        public ColumnDT[] columns { get; set; }
        public OrderDT[] order { get; set; }
        public Dictionary<string, string> adicional { get; set; } = new Dictionary<string, string>();

        /// <summary>"ORDER BY column dir, ..." from the ordered columns' names, or empty.</summary>
        public string SqlOrder =>
            order == null || order.Length == 0 || columns == null ? ""
            : "ORDER BY " + string.Join(", ", order.Select(o => columns[o.column].data + (o.dir == "desc" ? " DESC" : " ASC")));

        /// <summary>"LIMIT length OFFSET start", or empty when length is not positive (all rows).</summary>
        public string SqlLimit => length > 0 ? $"LIMIT {length} OFFSET {start}" : "";

        public class SearchDT
        {
            public string value { get; set; }
        }

        public class ColumnDT
        {
            public string data { get; set; }
        }

        public class OrderDT
        {
            public int column { get; set; }
            public string dir { get; set; }
        }
    }

    /// <summary>A calendar request: the range of dates shown.</summary>
    public class RequestFC
    {
        public string start { get; set; }
        public string end { get; set; }
    }
}
