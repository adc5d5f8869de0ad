/*
 * Reads a tab-separated record file and a conditions file, runs 明細表被集計明細処理 over them, and prints
 * the result. The heading list holds one HyodaiRecordData per distinct HyodaiID, with only the ID
 * set. The analysis changes those headings and the records in place. The printing loop then reads
 * the factors, marks and flags that it left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELBEZA.GI.readPDF.RecordData;
using SKCommon;

namespace PELBEZA.GI.readPDF
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two paths are required; any other count prints usage to stderr and exits
            // with code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("使い方: PDFConvCS.exe <records.tsv> <conditions.txt>");
                return 1;
            }

            List<MeisaiRecordData> lstMeisaiRecord = ReadRecords(File.ReadAllLines(args[0]));
            List<HyodaiRecordData> lstHyodaiRecord = lstMeisaiRecord
                .Select(a => a.HyodaiID)
                .Distinct()
                .Select(id => new HyodaiRecordData { HyodaiID = id })
                .ToList();
            NewCompareString wcondition = new NewCompareString(File.ReadAllText(args[1]));

            new XlsAnalyzer2().明細表被集計明細処理(lstHyodaiRecord, lstMeisaiRecord, wcondition, new DllController());

            foreach (HyodaiRecordData hyodai in lstHyodaiRecord)
            {
                Console.WriteLine("HyodaiID {0} Has被集計設定子明細={1}", hyodai.HyodaiID, hyodai.Has被集計設定子明細);
                foreach (MeisaiRecordData meisai in lstMeisaiRecord.Where(a => a.HyodaiID == hyodai.HyodaiID))
                {
                    // Only non-empty marks are printed, in ascending index order; a mark + at
                    // index 1 prints " [1]+".
                    string marks = string.Concat(meisai.被集計対象処理区分一覧
                        .Where(pair => pair.Value != "")
                        .Select(pair => string.Format(" [{0}]{1}", pair.Key, pair.Value)));
                    Console.WriteLine("  MeisaiID {0} コード={1} 集計係数={2}{3}", meisai.MeisaiID, meisai["コード"], meisai.集計係数, marks);
                }
            }
            return 0;
        }

        public static List<MeisaiRecordData> ReadRecords(string[] lines)
        {
            string[] names = lines[0].Split('\t');
            // lines[0] is the header, so an empty array throws. Whitespace-only lines are skipped.
            // Zip stops at the shorter list, so a short row gets no key for its missing columns
            // and extra fields are dropped. A repeated header name makes ToDictionary throw.
            return lines
                .Skip(1)
                .Where(line => line.Trim() != "")
                .Select(line => new MeisaiRecordData(names
                    .Zip(line.Split('\t'), (name, value) => new { name, value })
                    .ToDictionary(column => column.name, column => column.value)))
                .ToList();
        }
    }
}
