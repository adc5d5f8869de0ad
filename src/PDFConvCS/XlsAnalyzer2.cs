/*
 * For each header record, marks which of its detail rows are aggregation targets and which are
 * aggregating rows (rate, rounding or coefficient), and writes per-index classification slots and
 * a coefficient onto those detail rows. The entry method picks a routine from the 発注機関 setting.
 * Each routine filters the details by HyodaiID, sorts them by MeisaiID, and scans index slots 1 to
 * 10 on every row, so rate and coefficient aggregation only counts targets already seen at or
 * before the row. A second pass moves rows that reuse an index to new slots above the highest used
 * one and copies '+' markers onto their targets. The working collections live for one header only
 * and are emptied in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using C1.C1Excel;
using Microsoft.VisualBasic.CompilerServices;
using PELBEZA.GI.readPDF.RecordData;
using SKCommon;
using HyodaiJouken = PELBEZA.GI.readPDF.RecordData.HyodaiRecordData.HyodaiJouken;
using CalcStyle = PELBEZA.GI.readPDF.RecordData.HyodaiRecordData.CalcStyle;

namespace PELBEZA.GI.readPDF
{
    public partial class XlsAnalyzer2
    {
        /// <summary>
        /// The client name is read once, then every header is processed independently with the same
        /// settings and the full detail list; a 発注機関 value other than the two handled ones leaves
        /// all records unchanged.
        /// </summary>
        public void 明細表被集計明細処理(List<HyodaiRecordData> lstHyodaiRecord, List<MeisaiRecordData> lstMeisaiRecord, NewCompareString wcondition, DllController controler)
        {
            string 発注機関 = wcondition.GetItem("発注機関", "");
            foreach (HyodaiRecordData hyodai in lstHyodaiRecord)
            {
                if (発注機関 == "神奈川県県土整備")
                    明細表被集計明細処理_神奈川県県土整備(hyodai, lstMeisaiRecord, wcondition, controler);
                else if (発注機関 == "横浜市")
                    明細表被集計明細処理_横浜市(hyodai, lstMeisaiRecord, wcondition, controler);
            }
        }

        /// <summary>
        /// Classifies the details of one header with a fixed index per row: an aggregating row
        /// keeps its slot at the matched index f unless that index was already claimed, in which
        /// case the second pass moves it to a new slot.
        /// </summary>
        private void 明細表被集計明細処理_神奈川県県土整備(HyodaiRecordData TaisyoHyodaiRecord, List<MeisaiRecordData> lstMeisaiRecord, NewCompareString wcondition, DllController controler)
        {
            List<MeisaiRecordData> targetList = null;
            Dictionary<int, bool> usedIndex = null;
            Dictionary<int, List<MeisaiRecordData>> roundingGroups = null;

            // Collects rows that claim an index already marked in usedIndex, keyed by that index.
            // The first row to claim an index is never added, so only the later claimants are
            // relocated.
            void AddToGroup(int index, MeisaiRecordData record)
            {
                if (roundingGroups == null) roundingGroups = new Dictionary<int, List<MeisaiRecordData>>();
                if (roundingGroups.ContainsKey(index))
                {
                    List<MeisaiRecordData> group = roundingGroups[index];
                    if (group == null) group = new List<MeisaiRecordData>();
                    group.Add(record);
                }
                else
                {
                    List<MeisaiRecordData> group = new List<MeisaiRecordData>();
                    group.Add(record);
                    roundingGroups.Add(index, group);
                }
            }

            try
            {
                // Only used at the end: the header flag is set when this option is selected and at
                // least one row with an explicit processing method was classified.
                bool isSpecialTanka = wcondition.GetItem("集計明細が有る時", "") == "特別単価表にする";
                bool hasChildSetting = false;
                int f = 0;
                string rateWord = wcondition.GetItem("集計処理率指定値", "率");
                string roundWord = wcondition.GetItem("集計処理端数処理指定値", "まるめ");
                // The list is comma-separated "code[...]" entries. Lookups search for ",code[", so
                // the list must begin with a comma for its first entry to match, as the built-in
                // text does.
                string zatsuhiCodes = wcondition.GetItem("諸雑費コード", ",ZS8000004[名称]諸雑費(率+まるめ),ZS3000004[名称]諸雑費(まるめ)");
                // Indices that have appeared in some row's 被集計対象データ so far. Because rows are
                // scanned in MeisaiID order, it only holds targets from earlier rows or from the
                // current row.
                Dictionary<int, bool> targetIndex = new Dictionary<int, bool>();
                // Records whether an index has already been claimed by an aggregating row, which
                // decides whether a later claimant goes into roundingGroups.
                usedIndex = new Dictionary<int, bool>();
                // Highest index claimed by any aggregating row. The relocation pass numbers new
                // slots from just above it.
                int maxIndex = 0;

                targetList = lstMeisaiRecord
                    .Where(a => a.HyodaiID == TaisyoHyodaiRecord.HyodaiID)
                    .OrderBy(a => a.MeisaiID)
                    .ToList();

                foreach (MeisaiRecordData meisai in targetList)
                {
                    // Indices are checked in ascending order. The target test runs before the
                    // aggregating tests, so a row can be a target for index f and also aggregate
                    // it.
                    for (f = 1; f <= 10; f++)
                    {
                        if (!usedIndex.ContainsKey(f)) usedIndex.Add(f, false);

                        // Looks for "f]" or "f," in the target text. For example, "[2,3]" marks 2
                        // and 3, and "[5]" marks 5.
                        if (!string.IsNullOrWhiteSpace(meisai.被集計対象データ) &&
                            (meisai.被集計対象データ.Contains(f.ToString() + "]") || meisai.被集計対象データ.Contains(f.ToString() + ",")))
                        {
                            meisai.set_被集計対象処理区分(f, "");
                            if (!targetIndex.ContainsKey(f)) targetIndex.Add(f, true);
                        }

                        // A row without 集計明細データ can only be a rounding row. It claims the first
                        // index f, counting from 1, that reaches this test, and the break stops it
                        // claiming any other index.
                        if (string.IsNullOrWhiteSpace(meisai.集計明細データ))
                        {
                            if (!string.IsNullOrWhiteSpace(meisai.集計処理方法) &&
                                !string.IsNullOrWhiteSpace(roundWord) && meisai.集計処理方法.Contains(roundWord))
                            {
                                if (usedIndex[f]) AddToGroup(f, meisai);
                                meisai.set_被集計対象処理区分(f, "");
                                if (f > maxIndex) maxIndex = f;
                                usedIndex[f] = true;
                                break;
                            }
                        }
                        else if (meisai.集計明細データ.Contains("[" + f.ToString() + "]"))
                        {
                            decimal coef;
                            // The coefficient text is read as a plain number or as a percentage,
                            // so "5%" gives 0.05. Blank or other text gives 0. Percent text that
                            // does not convert makes Conversions.ToDecimal throw, and the
                            // exception leaves the method after the finally block.
                            string coefText = meisai.GetPropertyValue("集計係数");
                            if (string.IsNullOrWhiteSpace(coefText))
                                coef = 0m;
                            else if (Versioned.IsNumeric(coefText))
                                coef = Conversions.ToDecimal(coefText);
                            else if (coefText.Trim().EndsWith("%"))
                                coef = Conversions.ToDecimal(coefText.Trim().TrimEnd('%')) / 100m;
                            else
                                coef = 0m;

                            // Without a processing method, the row counts as an aggregator only
                            // when it has a nonzero coefficient and the index has a known target.
                            // Otherwise its coefficient is reset to 0.
                            if (string.IsNullOrWhiteSpace(meisai.集計処理方法))
                            {
                                if (coef != 0m)
                                {
                                    if (targetIndex.ContainsKey(f))
                                    {
                                        meisai.set_被集計対象処理区分(f, "");
                                        if (usedIndex[f]) AddToGroup(f, meisai);
                                        if (f > maxIndex) maxIndex = f;
                                        usedIndex[f] = true;
                                    }
                                    else
                                    {
                                        coef = 0m;
                                    }
                                }
                            }
                            else
                            {
                                // Bit 1 means rounding and bit 2 means rate. Rate only counts when
                                // index f has a target; a rate method with no target zeroes the
                                // coefficient instead.
                                int kind = 0;
                                if (!string.IsNullOrWhiteSpace(roundWord) && meisai.集計処理方法.Contains(roundWord)) kind |= 1;
                                if (!string.IsNullOrWhiteSpace(rateWord) && meisai.集計処理方法.Contains(rateWord))
                                {
                                    if (targetIndex.ContainsKey(f)) kind |= 2;
                                    else coef = 0m;
                                }

                                // When the method text names neither word, the row's コード is looked
                                // up in the 諸雑費 list, and that entry's text supplies the bits.
                                // With the built-in list, code ZS3000004 has the text "(まるめ)" and
                                // gets kind 1, while ZS8000004 has "(率+まるめ)" and gets kind 3 when
                                // index f has a target.
                                if (kind == 0 && !string.IsNullOrWhiteSpace(zatsuhiCodes) &&
                                    zatsuhiCodes.Contains(string.Concat(",", meisai["コード"], "[")))
                                {
                                    string codeSetting = "";
                                    foreach (string item in zatsuhiCodes.Split(','))
                                    {
                                        if (string.IsNullOrWhiteSpace(item)) continue;
                                        if (item.StartsWith(string.Concat(meisai["コード"], "[")))
                                        {
                                            codeSetting = item;
                                            break;
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(roundWord) && codeSetting.Contains(roundWord)) kind |= 1;
                                    if (!string.IsNullOrWhiteSpace(rateWord) && codeSetting.Contains(rateWord))
                                    {
                                        if (targetIndex.ContainsKey(f)) kind |= 2;
                                        else coef = 0m;
                                    }
                                }

                                // Only rows that are really classified (kind 1 to 3) and reuse an
                                // index already claimed go into a group for relocation.
                                if (kind > 0 && usedIndex[f]) AddToGroup(f, meisai);

                                switch (kind)
                                {
                                    case 0:
                                        coef = 0m;
                                        break;
                                    case 1:
                                    case 2:
                                    case 3:
                                        meisai.set_被集計対象処理区分(f, "");
                                        if (f > maxIndex) maxIndex = f;
                                        usedIndex[f] = true;
                                        // Only this branch sets hasChildSetting. Rows classified
                                        // without a method, and rounding-only rows, do not affect
                                        // the header flag.
                                        hasChildSetting = true;
                                        break;
                                }
                            }
                            // The coefficient is written back even when it was zeroed, so a row
                            // that is not valid as an aggregator ends with 0.
                            meisai.集計係数 = coef;
                        }
                    }
                }

                // Relocation pass. Each grouped row gets its own new index, numbered from maxIndex
                // + 1 in group and list order. For example, with maxIndex 3 and groups {2: [A], 3:
                // [B, C]}, A moves to 4, B to 5 and C to 6.
                if (roundingGroups != null && roundingGroups.Count > 0)
                {
                    f = maxIndex;
                    foreach (KeyValuePair<int, List<MeisaiRecordData>> pair in roundingGroups)
                    {
                        int index = pair.Key;
                        foreach (MeisaiRecordData rounding in pair.Value)
                        {
                            f++;
                            foreach (MeisaiRecordData other in targetList)
                            {
                                // The rounding row's value at the old index is read again for
                                // every other row. Once the loop reaches the rounding row itself,
                                // that value is cleared, so only rows ahead of it in MeisaiID
                                // order get the copied '+'.
                                string roundingKubun = rounding.get_被集計対象処理区分(index);
                                // A row marked '+' at the old index is also marked '+' at the new
                                // index, but only when the rounding row is a rate kind, so the
                                // moved row keeps summing the same targets.
                                if (other.get_被集計対象処理区分(index) == "+" &&
                                    (roundingKubun == "=率+端数処理" || roundingKubun == "=率計算"))
                                {
                                    other.set_被集計対象処理区分(f, "+");
                                }
                                // The rounding row's own classification moves from the shared old
                                // index to its new one, which frees the old index for the row that
                                // claimed it first.
                                if (ReferenceEquals(other, rounding))
                                {
                                    string kubun = other.get_被集計対象処理区分(index);
                                    other.set_被集計対象処理区分(f, kubun);
                                    other.set_被集計対象処理区分(index, "");
                                }
                            }
                        }
                    }
                }

                TaisyoHyodaiRecord.Has被集計設定子明細 = isSpecialTanka && hasChildSetting;
            }
            finally
            {
                // The collections are emptied on both normal and exceptional exit. targetList is a
                // separate list from ToList, so clearing it does not remove rows from
                // lstMeisaiRecord.
                if (usedIndex != null)
                {
                    usedIndex.Clear();
                    usedIndex = null;
                }
                if (roundingGroups != null)
                {
                    foreach (KeyValuePair<int, List<MeisaiRecordData>> pair in roundingGroups)
                    {
                        if (pair.Value != null) pair.Value.Clear();
                    }
                    roundingGroups.Clear();
                    roundingGroups = null;
                }
                if (targetList != null)
                {
                    targetList.Clear();
                    targetList = null;
                }
            }
        }

        /// <summary>
        /// Classifies one header's details using running slot numbers: each aggregating row gets
        /// the next counter value as its slot, whatever index f matched. Targets are then marked
        /// '+' in the slot that matches their aggregator's position in processed.
        /// </summary>
        private void 明細表被集計明細処理_横浜市(HyodaiRecordData TaisyoHyodaiRecord, List<MeisaiRecordData> lstMeisaiRecord, NewCompareString wcondition, DllController controler)
        {
            List<MeisaiRecordData> targetList = null;
            Dictionary<int, bool> usedIndex = null;
            Dictionary<int, List<MeisaiRecordData>> roundingGroups = null;
            // Maps each aggregating row's MeisaiID to the first index f it claimed. Later claims
            // by the same row are ignored, so each row has one entry.
            Dictionary<int, int> processed = null;
            // Maps a rounding row's MeisaiID to the new slot created for it in the marking pass.
            // It is filled before that row is visited, because its targets have smaller MeisaiIDs
            // and come earlier in the sorted list.
            Dictionary<int, int> remapIndex = null;

            void AddToGroup(int index, MeisaiRecordData record)
            {
                if (roundingGroups == null) roundingGroups = new Dictionary<int, List<MeisaiRecordData>>();
                if (roundingGroups.ContainsKey(index))
                {
                    List<MeisaiRecordData> group = roundingGroups[index];
                    if (group == null) group = new List<MeisaiRecordData>();
                    group.Add(record);
                }
                else
                {
                    List<MeisaiRecordData> group = new List<MeisaiRecordData>();
                    group.Add(record);
                    roundingGroups.Add(index, group);
                }
            }

            // Only the first index recorded for a record is kept.
            void MarkProcessed(MeisaiRecordData record, int index)
            {
                if (!processed.ContainsKey(record.MeisaiID)) processed.Add(record.MeisaiID, index);
            }

            try
            {
                int f = 0;
                string rateWord = wcondition.GetItem("集計処理率指定値", "率");
                string roundWord = wcondition.GetItem("集計処理端数処理指定値", "まるめ");
                string zatsuhiCodes = wcondition.GetItem("諸雑費コード", ",ZS8000004[名称]諸雑費(率+まるめ),ZS3000004[名称]諸雑費(まるめ)");
                Dictionary<int, bool> targetIndex = new Dictionary<int, bool>();
                usedIndex = new Dictionary<int, bool>();
                int maxIndex = 0;
                // Running slot number shared by all rows of this header. The third aggregating row
                // gets slot 3, even if it matched index 7.
                int counter = 0;

                targetList = lstMeisaiRecord
                    .Where(a => a.HyodaiID == TaisyoHyodaiRecord.HyodaiID)
                    .OrderBy(a => a.MeisaiID)
                    .ToList();
                processed = new Dictionary<int, int>();

                foreach (MeisaiRecordData meisai in targetList)
                {
                    for (f = 1; f <= 10; f++)
                    {
                        if (!usedIndex.ContainsKey(f)) usedIndex.Add(f, false);

                        if (!string.IsNullOrWhiteSpace(meisai.被集計対象データ) &&
                            (meisai.被集計対象データ.Contains(f.ToString() + "]") || meisai.被集計対象データ.Contains(f.ToString() + ",")))
                        {
                            // Target indices are stored on the row here instead of being written
                            // as a classification, and the marking pass later reads them back with
                            // Check集計対象Index.
                            meisai.Add集計対象Index(f);
                            if (!targetIndex.ContainsKey(f)) targetIndex.Add(f, true);
                        }

                        if (string.IsNullOrWhiteSpace(meisai.集計明細データ))
                        {
                            if (!string.IsNullOrWhiteSpace(meisai.集計処理方法) &&
                                !string.IsNullOrWhiteSpace(roundWord) && meisai.集計処理方法.Contains(roundWord))
                            {
                                if (f > maxIndex) maxIndex = f;

                                // Unlike the fixed-index routine, this branch and the others
                                // assign the classification to the next counter slot, and
                                // processed keeps which f it came from.
                                counter++;
                                meisai.set_被集計対象処理区分(counter, "");
                                MarkProcessed(meisai, f);
                                if (usedIndex[f]) AddToGroup(f, meisai);
                                usedIndex[f] = true;
                                break;
                            }
                        }
                        else if (meisai.集計明細データ.Contains("[" + f.ToString() + "]"))
                        {
                            decimal coef;
                            string coefText = meisai.GetPropertyValue("集計係数");
                            if (string.IsNullOrWhiteSpace(coefText))
                                coef = 0m;
                            else if (Versioned.IsNumeric(coefText))
                                coef = Conversions.ToDecimal(coefText);
                            else if (coefText.Trim().EndsWith("%"))
                                coef = Conversions.ToDecimal(coefText.Trim().TrimEnd('%')) / 100m;
                            else
                                coef = 0m;

                            // This branch claims the index but never adds the row to
                            // roundingGroups, so a row with only a coefficient is never relocated
                            // even when it reuses an index.
                            if (string.IsNullOrWhiteSpace(meisai.集計処理方法))
                            {
                                if (coef != 0m)
                                {
                                    if (targetIndex.ContainsKey(f))
                                    {
                                        counter++;
                                        meisai.set_被集計対象処理区分(counter, "");
                                        MarkProcessed(meisai, f);
                                        if (f > maxIndex) maxIndex = f;
                                        usedIndex[f] = true;
                                    }
                                    else
                                    {
                                        coef = 0m;
                                    }
                                }
                            }
                            else
                            {
                                int kind = 0;
                                if (!string.IsNullOrWhiteSpace(roundWord) && meisai.集計処理方法.Contains(roundWord)) kind |= 1;
                                if (!string.IsNullOrWhiteSpace(rateWord) && meisai.集計処理方法.Contains(rateWord))
                                {
                                    if (targetIndex.ContainsKey(f)) kind |= 2;
                                    else coef = 0m;
                                }

                                if (kind == 0 && !string.IsNullOrWhiteSpace(zatsuhiCodes) &&
                                    zatsuhiCodes.Contains(string.Concat(",", meisai["コード"], "[")))
                                {
                                    string codeSetting = "";
                                    foreach (string item in zatsuhiCodes.Split(','))
                                    {
                                        if (string.IsNullOrWhiteSpace(item)) continue;
                                        if (item.StartsWith(string.Concat(meisai["コード"], "[")))
                                        {
                                            codeSetting = item;
                                            break;
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(roundWord) && codeSetting.Contains(roundWord)) kind |= 1;
                                    if (!string.IsNullOrWhiteSpace(rateWord) && codeSetting.Contains(rateWord))
                                    {
                                        if (targetIndex.ContainsKey(f)) kind |= 2;
                                        else coef = 0m;
                                    }
                                }

                                switch (kind)
                                {
                                    case 0:
                                        coef = 0m;
                                        break;
                                    case 1:
                                    case 2:
                                    case 3:
                                        // Rows classified by method or by the 諸雑費 list take the
                                        // next slot. If index f was already claimed, they are
                                        // grouped for the remap logic in the marking pass.
                                        counter++;
                                        meisai.set_被集計対象処理区分(counter, "");
                                        MarkProcessed(meisai, f);
                                        if (usedIndex[f]) AddToGroup(f, meisai);
                                        if (f > maxIndex) maxIndex = f;
                                        usedIndex[f] = true;
                                        break;
                                }
                            }
                            meisai.集計係数 = coef;
                        }
                    }
                }

                // If no row aggregates anything, each target simply gets '+' in the slot of every
                // index it belongs to.
                if (processed == null || processed.Count == 0)
                {
                    foreach (MeisaiRecordData meisai in targetList)
                    {
                        for (f = 1; f <= 10; f++)
                        {
                            if (meisai.Check集計対象Index(f)) meisai.set_被集計対象処理区分(f, "+");
                        }
                    }
                }
                else
                {
                    // Marking pass. For each row, the entries in processed are walked in
                    // enumeration order, and counter gives the 1-based position of the aggregator,
                    // which matches the slot numbers handed out in the first loop when the order
                    // is the same.
                    foreach (MeisaiRecordData meisai in targetList)
                    {
                        // counter restarts for every row because it indexes aggregators, not rows.
                        counter = 0;
                        foreach (KeyValuePair<int, int> pair in processed)
                        {
                            counter++;
                            int processedId = pair.Key;
                            f = pair.Value;

                            // Once the row being visited is the aggregator itself, a pending remap
                            // moves a non-empty, non-'+' classification from index f to the
                            // remapped slot and clears index f.
                            if (meisai.MeisaiID == processedId)
                            {
                                if (remapIndex != null && remapIndex.ContainsKey(processedId) && remapIndex[processedId] > f)
                                {
                                    string kubun = meisai.get_被集計対象処理区分(f);
                                    if (!string.IsNullOrEmpty(kubun) && kubun != "+")
                                    {
                                        meisai.set_被集計対象処理区分(remapIndex[processedId], kubun);
                                        meisai.set_被集計対象処理区分(f, "");
                                    }
                                }
                            }
                            else if (meisai.Check集計対象Index(f) && meisai.MeisaiID < processedId)
                            {
                                // A target that comes before an aggregator and belongs to its
                                // index is marked '+' in that aggregator's slot, unless the
                                // aggregator is a grouped reuser of the index.
                                if (roundingGroups != null && roundingGroups.ContainsKey(f))
                                {
                                    List<MeisaiRecordData> group = roundingGroups[f];
                                    if (group == null)
                                    {
                                        meisai.set_被集計対象処理区分(counter, "+");
                                    }
                                    else
                                    {
                                        // The aggregator is looked up in the group for its index.
                                        // Only rows that reused an index appear there, so the
                                        // first claimant falls through to the plain '+' marking.
                                        MeisaiRecordData rounding = group.FirstOrDefault(x => x.MeisaiID == processedId);
                                        if (rounding != null)
                                        {
                                            // maxIndex grows once for each target row that comes
                                            // before a grouped aggregator, and remapIndex keeps
                                            // only the latest value. For example, with maxIndex 3
                                            // and two such targets, slots 4 and 5 are created and
                                            // the aggregator is remapped to 5.
                                            maxIndex++;
                                            string roundingKubun = rounding.get_被集計対象処理区分(f);
                                            // The target only gets '+' in the new slot when the
                                            // rounding row's classification at index f is one of
                                            // the rate kinds, the same rule as in the fixed-index
                                            // routine.
                                            if (roundingKubun == "=率+端数処理" || roundingKubun == "=率計算")
                                            {
                                                meisai.set_被集計対象処理区分(maxIndex, "+");
                                            }
                                            // The remap is stored under the aggregator's MeisaiID,
                                            // and the later comparison with f in the aggregator's
                                            // own branch uses it.
                                            if (remapIndex == null) remapIndex = new Dictionary<int, int>();
                                            if (!remapIndex.ContainsKey(rounding.MeisaiID)) remapIndex.Add(rounding.MeisaiID, f);
                                            remapIndex[rounding.MeisaiID] = maxIndex;
                                        }
                                        else
                                        {
                                            meisai.set_被集計対象処理区分(counter, "+");
                                        }
                                    }
                                }
                                else
                                {
                                    meisai.set_被集計対象処理区分(counter, "+");
                                }
                            }
                        }
                    }
                    // Remap entries only apply to this header's pass, so they are discarded once
                    // marking finishes.
                    if (remapIndex != null) remapIndex.Clear();
                }
            }
            finally
            {
                // The collections are released on every exit, including when a coefficient
                // conversion throws.
                if (usedIndex != null)
                {
                    usedIndex.Clear();
                    usedIndex = null;
                }
                if (processed != null)
                {
                    processed.Clear();
                    processed = null;
                }
                if (roundingGroups != null)
                {
                    roundingGroups.Clear();
                    roundingGroups = null;
                }
                if (targetList != null)
                {
                    targetList.Clear();
                    targetList = null;
                }
            }
        }
    }
}
