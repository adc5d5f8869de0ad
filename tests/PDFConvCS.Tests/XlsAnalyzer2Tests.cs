/*
 * Drives XlsAnalyzer2.明細表被集計明細処理 end to end. Each test parses tab-separated rows under a fixed
 * header with Program.ReadRecords and runs the analysis on one heading with name=value conditions.
 * It then checks the 集計係数 values and marks left on the records. 発注機関 chooses the expected
 * behaviour: both 神奈川県県土整備 and 横浜市 set factors, only 横浜市 marks rows, and any other value changes
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using PELBEZA.GI.readPDF;
using PELBEZA.GI.readPDF.RecordData;
using SKCommon;
using Xunit;

namespace PDFConvCS.Tests
{
    public class XlsAnalyzer2Tests
    {
        /// <summary>
        /// A row with fewer fields has no entry for the later columns, so reading them gives empty
        /// strings. The 集計係数 text column is separate from the decimal property that the analysis
        /// writes.
        /// </summary>
        private const string Header = "HyodaiID\tMeisaiID\tコード\t被集計対象データ\t集計明細データ\t集計処理方法\t集計係数";

        /// <summary>
        /// Rows 1, 2 and 4 list [1], [1],[2] and [2] in 被集計対象データ. Rows 3 and 5 leave it empty and
        /// carry [1] and [2] in 集計明細データ, 率+まるめ and 率 as methods, and factors 0.05 and 0.03.
        /// </summary>
        private static readonly string[] Example =
        {
            "1\t1\tA001\t[1]",
            "1\t2\tA002\t[1],[2]",
            "1\t3\tZS8000004\t\t[1]\t率+まるめ\t0.05",
            "1\t4\tB001\t[2]",
            "1\t5\tZS3000004\t\t[2]\t率\t0.03",
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh heading
        /// whose flag is false; all rows carry HyodaiID 1.
        /// </summary>
        private readonly HyodaiRecordData hyodai = new HyodaiRecordData { HyodaiID = 1 };

        /// <summary>
        /// Prepends the header, parses the rows and runs the analysis, which changes the returned
        /// records in place.
        /// </summary>
        private List<MeisaiRecordData> Run(string conditions, params string[] rows)
        {
            List<MeisaiRecordData> records = Program.ReadRecords(new[] { Header }.Concat(rows).ToArray());
            new XlsAnalyzer2().明細表被集計明細処理(new List<HyodaiRecordData> { hyodai }, records, new NewCompareString(conditions), new DllController());
            return records;
        }

        /// <summary>
        /// Joins each record's non-empty marks as index plus value, in ascending index order. For
        /// example, + at 1 and 2 gives "1+ 2+"; a record with no marks gives "".
        /// </summary>
        private static string[] Marks(List<MeisaiRecordData> records)
        {
            return records
                .Select(meisai => string.Join(" ", meisai.被集計対象処理区分一覧.Where(pair => pair.Value != "").Select(pair => pair.Key + pair.Value)))
                .ToArray();
        }

        [Fact]
        public void 神奈川県県土整備は集計係数と被集計設定子明細を決める()
        {
            // Expects factors only on the two aggregate rows, no marks, and the flag set, since
            // 集計明細が有る時 is 特別単価表にする.
            List<MeisaiRecordData> records = Run("発注機関=神奈川県県土整備\n集計明細が有る時=特別単価表にする\n", Example);

            Assert.Equal(new[] { 0m, 0m, 0.05m, 0m, 0.03m }, records.Select(a => a.集計係数));
            Assert.Equal(new[] { "", "", "", "", "" }, Marks(records));
            Assert.True(hyodai.Has被集計設定子明細);
        }

        [Fact]
        public void 横浜市は集計される明細に印を付ける()
        {
            List<MeisaiRecordData> records = Run("発注機関=横浜市\n", Example);

            Assert.Equal(new[] { 0m, 0m, 0.05m, 0m, 0.03m }, records.Select(a => a.集計係数));
            // Each detail gets + at every group number it lists, so row 2 gets two marks;
            // aggregate rows stay unmarked.
            Assert.Equal(new[] { "1+", "1+ 2+", "", "2+", "" }, Marks(records));
            Assert.False(hyodai.Has被集計設定子明細);
        }

        [Theory]
        [InlineData("", "まるめ")]
        [InlineData("[1]", "率")]
        public void 横浜市で同じ番号の後の集計明細は組にまとめる(string 集計明細データ, string 集計処理方法)
        {
            // An aggregate row with code C001, the given data and method, and factor 0.1; it is
            // placed after group [1] and again after group [2].
            string 集計明細 = "\tC001\t\t" + 集計明細データ + "\t" + 集計処理方法 + "\t0.1";
            List<MeisaiRecordData> records = Run("発注機関=横浜市\n", "1\t1\tA001\t[1]", "1\t2" + 集計明細, "1\t3\tA002\t[2]", "1\t4" + 集計明細);

            // Only row 1 is marked; A002, listed for [2], stays unmarked in both cases.
            Assert.Equal(new[] { "1+", "", "", "" }, Marks(records));
        }

        [Fact]
        public void 発注機関がどちらでもなければ明細はそのまま()
        {
            List<MeisaiRecordData> records = Run("発注機関=東京都\n", Example);

            Assert.All(records, a => Assert.Equal(0m, a.集計係数));
            Assert.Equal(new[] { "", "", "", "", "" }, Marks(records));
        }

        [Theory]
        [InlineData("神奈川県県土整備")]
        [InlineData("横浜市")]
        public void 集計される明細の無い集計明細は集計係数が0になる(string 発注機関)
        {
            List<MeisaiRecordData> records = Run("発注機関=" + 発注機関,
                "1\t1\tA001\t[1]",
                "1\t2\tC001\t\t[1]\t\t0.1",
                "1\t3\tC002\t\t[3]\t\t0.2",
                "1\t4\tC003\t\t[1]\tその他\t0.3",
                "1\t5\tC004\t\t[3]\t率\t0.4",
                "1\t6\tC005\t\t[3]\tまるめ\t0.5",
                "1\t7\tC006\t\t[1]\t\tabc");

            // Row by row: [1] with no method keeps 0.1, [3] with no method gives 0, [1] with その他
            // gives 0, [3] with 率 gives 0, [3] with まるめ keeps 0.5, and the non-numeric abc gives
            // 0.
            Assert.Equal(new[] { 0m, 0.1m, 0m, 0m, 0m, 0.5m, 0m }, records.Select(a => a.集計係数));
        }

        [Theory]
        [InlineData("神奈川県県土整備")]
        [InlineData("横浜市")]
        public void 百分率の集計係数は百で割る(string 発注機関)
        {
            List<MeisaiRecordData> records = Run("発注機関=" + 発注機関, "1\t1\tA001\t[1]", "1\t2\tZS3000004\t\t[1]\t率\t3%");

            // The text 3% is expected as 3 / 100 = 0.03.
            Assert.Equal(0.03m, records[1].集計係数);
        }

        [Theory]
        [InlineData("神奈川県県土整備", "", 0.05)]
        [InlineData("横浜市", "", 0.05)]
        [InlineData("神奈川県県土整備", "諸雑費コード=,ZS3000004[名称]諸雑費(まるめ)", 0)]
        [InlineData("横浜市", "諸雑費コード=,ZS3000004[名称]諸雑費(まるめ)", 0)]
        public void 集計処理方法に無い率は諸雑費コードの設定から取る(string 発注機関, string 諸雑費コード, double 集計係数)
        {
            List<MeisaiRecordData> records = Run("発注機関=" + 発注機関 + "\n" + 諸雑費コード,
                "1\t1\tA001\t[1]",
                "1\t2\tZS8000004\t\t[1]\tその他\t0.05");

            // Without a 諸雑費コード line the column's 0.05 is expected; with the given setting, 0 is
            // expected. The double parameter is converted to decimal for the comparison.
            Assert.Equal((decimal)集計係数, records[1].集計係数);
        }

        [Fact]
        public void 被集計設定子明細は特別単価表にする時だけ立つ()
        {
            // Expects the flag to stay false without 集計明細が有る時, and also with it when the only
            // aggregate row is C001 with no method.
            Run("発注機関=神奈川県県土整備\n", Example);
            Assert.False(hyodai.Has被集計設定子明細);

            Run("発注機関=神奈川県県土整備\n集計明細が有る時=特別単価表にする\n", "1\t1\tA001\t[1]", "1\t2\tC001\t\t[1]\t\t0.1");
            Assert.False(hyodai.Has被集計設定子明細);
        }

        [Fact]
        public void 横浜市で集計明細が無ければ被集計明細の番号に印を付ける()
        {
            List<MeisaiRecordData> records = Run("発注機関=横浜市\n", "1\t1\tA001\t[1]", "1\t2\tA002\t[2],[3]");

            // A002 lists [2],[3] and is expected to show both marks in ascending order.
            Assert.Equal(new[] { "1+", "2+ 3+" }, Marks(records));
        }

        [Theory]
        [InlineData("神奈川県県土整備", "")]
        [InlineData("横浜市", "1+")]
        public void 集計明細より後の明細は集計されない(string 発注機関, string 前の明細の印)
        {
            List<MeisaiRecordData> records = Run("発注機関=" + 発注機関,
                "1\t1\tC001\t\t[2]\t率\t0.03",
                "1\t2\tA001\t[1],[2]",
                "1\t3\tZS8000004\t\t[1]\t率+まるめ\t0.05",
                "1\t4\tA003\t[1]");

            // Only ZS8000004 keeps its factor, 0.05. C001, which comes before its detail, gives 0,
            // and A003, which comes after ZS8000004, is not marked; only 横浜市 marks A001, with 1+
            // but not 2+.
            Assert.Equal(new[] { 0m, 0m, 0.05m, 0m }, records.Select(a => a.集計係数));
            Assert.Equal(new[] { "", 前の明細の印, "", "" }, Marks(records));
        }
    }
}
