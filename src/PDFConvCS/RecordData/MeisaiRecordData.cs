/*
 * Wraps one parsed row as a name-to-value map, with HyodaiID and MeisaiID parsed up front. It also
 * holds state that the analysis writes: the decimal 集計係数, marks keyed by group number, and a set
 * of indexes. Missing columns and unset marks read as empty strings rather than throwing.
 */
using System.Collections.Generic;

namespace PELBEZA.GI.readPDF.RecordData
{
    public class MeisaiRecordData
    {
        /// <summary>
        /// Kept by reference, not copied, so later changes to the caller's dictionary show through.
        /// </summary>
        private readonly Dictionary<string, string> columns;
        /// <summary>
        /// Sorted, so 被集計対象処理区分一覧 yields marks by ascending index, for example 2 before 3.
        /// </summary>
        private readonly SortedDictionary<int, string> 被集計対象処理区分 = new SortedDictionary<int, string>();
        private readonly HashSet<int> 集計対象Index = new HashSet<int>();

        public MeisaiRecordData(Dictionary<string, string> columns)
        {
            this.columns = columns;
            // int.Parse throws if either ID column is missing (read as an empty string) or is not
            // an integer.
            HyodaiID = int.Parse(this["HyodaiID"]);
            MeisaiID = int.Parse(this["MeisaiID"]);
        }

        public int HyodaiID { get; }

        public int MeisaiID { get; }

        public string 被集計対象データ
        {
            get { return this["被集計対象データ"]; }
        }

        public string 集計明細データ
        {
            get { return this["集計明細データ"]; }
        }

        public string 集計処理方法
        {
            get { return this["集計処理方法"]; }
        }

        /// <summary>
        /// Not read from the 集計係数 column; it stays 0 until it is set.
        /// </summary>
        public decimal 集計係数 { get; set; }

        public IEnumerable<KeyValuePair<int, string>> 被集計対象処理区分一覧
        {
            get { return 被集計対象処理区分; }
        }

        public string this[string name]
        {
            get { return GetPropertyValue(name); }
        }

        public string GetPropertyValue(string name)
        {
            string value;
            return columns.TryGetValue(name, out value) ? value : "";
        }

        public string get_被集計対象処理区分(int index)
        {
            string value;
            return 被集計対象処理区分.TryGetValue(index, out value) ? value : "";
        }

        public void set_被集計対象処理区分(int index, string value)
        {
            // Overwrites any mark already stored at that index.
            被集計対象処理区分[index] = value;
        }

        public void Add集計対象Index(int index)
        {
            集計対象Index.Add(index);
        }

        public bool Check集計対象Index(int index)
        {
            return 集計対象Index.Contains(index);
        }
    }
}
