/*
 * Plain data classes for file-matching filters: a FilterContainer holds a list of Filter objects,
 * and each Filter carries folder, wildcard, date-window and equipment fields plus a list of
 * Setting entries. The constructors create empty lists, so these collections are not null right
 * after construction.
 */
using System.Collections.Generic;

namespace AllaLix
{
    class FilterContainer
    {
        public List<Filter> filters { get; set; }

        public FilterContainer()
        {
            this.filters = new List<Filter>();
        }
    }

    public class Filter
    {
        public int id { get; set; }
        public string name { get; set; }
        public string fileType { get; set; }
        public string folder { get; set; }
        public bool recursive { get; set; }
        public string archive { get; set; }
        public string wildcard { get; set; }
        public bool matchDateFilter { get; set; }
        public int analysisType { get; set; }
        public string description { get; set; }
        public int disposition { get; set; }
        /// <summary>
        /// Each Setting holds four free-form strings, and nothing in these classes checks them.
        /// </summary>
        public List<Setting> settings { get; set; }
        public int equipmentId { get; set; }
        public bool active { get; set; }
        public int daysBefore { get; set; }
        public int daysAfter { get; set; }
        public int dateMatchOption { get; set; } //Match either 0 = Last Modified, 1= Content, 2 = Either
        public Filter()
        {
            this.settings = new List<Setting>();
        }
    }

    public class Setting
    {
        public string group { get; set; }
        public string element { get; set; }
        public string value { get; set; }
        public string operation { get; set; }
    }
}
