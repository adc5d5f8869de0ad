/*
 * Carries a HyodaiID and the Has被集計設定子明細 flag, which the analysis sets and Program prints.
 */
namespace PELBEZA.GI.readPDF.RecordData
{
    public class HyodaiRecordData
    {
        public int HyodaiID { get; set; }

        public bool Has被集計設定子明細 { get; set; }

        public class HyodaiJouken
        {
        }

        public class CalcStyle
        {
        }
    }
}
