// Stand-in for Visma's ADK .NET wrapper (namespace AdkNet4Wrapper, class Api), which needs Visma
// Administration and can't be had here. Not Visma's code: it keeps one company as plain text tables
// in a folder (AdkOpen loads it, AdkClose writes it back), with only the calls this program makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AdkNet4Wrapper
{
    public static class Api
    {
        public struct ADKERROR
        {
            public int lRc;
            public string sText;
        }

        public enum ADK_SORT_ORDER
        {
            ADK_SORT_BY_KEY,
            ADK_SORT_BY_ARTNR,
            ADK_SORT_BY_ARTNR_PRNR,
            ADK_SORT_BY_SENSMOD
        }

        const int NotFound = 1, BadHandle = 2, NotOpen = 3, OpenFailed = 4, BadValue = 5, EndOfFile = 79;
        const int Customers = 0, Articles = 1, Orders = 2, OrderRows = 3, Invoices = 6, InvoiceRows = 7, Accounts = 23, PriceLists = 26, PriceRows = 37, Payments = 62;
        const int RowBlock = 103, RowCount = 104, PriceList = 44, Price = 45, PriceRowPrice = 2;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<int, string> TableNames = new Dictionary<int, string>
        {
            { 0, "customers" }, { 1, "articles" }, { 2, "orders" }, { 6, "invoices" }, { 22, "groups" },
            { 23, "accounts" }, { 24, "units" }, { 26, "pricelists" }, { 37, "pricerows" },
            { 39, "waysofpayment" }, { 62, "customerpayments" }
        };

        static readonly object sync = new object();
        static readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
        static int lastHandle;
        static string companyPath;
        static Dictionary<int, List<Record>> tables;

        class Record
        {
            public Dictionary<int, string> F = new Dictionary<int, string>();
            public List<Record> Rows = new List<Record>();

            public string Get(int field)
            {
                string v;
                return F.TryGetValue(field, out v) ? v : "";
            }

            public double Num(int field)
            {
                double d;
                return double.TryParse(Get(field), NumberStyles.Float, Inv, out d) ? d : 0;
            }

            public Record Copy()
            {
                return new Record { F = new Dictionary<int, string>(F), Rows = Rows.Select(r => r.Copy()).ToList() };
            }
        }

        class Handle
        {
            public int Table;
            public Record Buf = new Record();
            public Record Current;
            public ADK_SORT_ORDER Sort;
            public List<Record> Block;
        }

        static ADKERROR Ok { get { return new ADKERROR(); } }

        static ADKERROR Fail(int code, string text)
        {
            return new ADKERROR { lRc = code, sText = text };
        }

        static int NewHandle(Handle h)
        {
            lock (sync)
            {
                handles[++lastHandle] = h;
                return lastHandle;
            }
        }

        /// <summary>Runs one call under the lock, with the handle and the company open.</summary>
        static ADKERROR With(int pData, Func<Handle, ADKERROR> call)
        {
            lock (sync)
            {
                Handle h;
                if (!handles.TryGetValue(pData, out h)) return Fail(BadHandle, "Unknown data handle " + pData + ".");
                if (tables == null) return Fail(NotOpen, "No company is open.");
                return call(h);
            }
        }

        // ---- Company ----

        public static ADKERROR AdkOpen(ref string sysPath, ref string ftgPath)
        {
            lock (sync)
            {
                string path = Path.GetFullPath(ftgPath ?? "");
                if (!Directory.Exists(path)) return Fail(OpenFailed, "Company folder " + path + " does not exist.");
                if (tables != null && path == companyPath) return Ok;
                companyPath = path;
                tables = TableNames.Keys.ToDictionary(t => t, t => Load(Path.Combine(path, TableNames[t] + ".txt")));
                tables[Orders].Concat(tables[Invoices]).ToList().ForEach(WorkOut);
                return Ok;
            }
        }

        /// <summary>Writes the company back to its folder. The tables stay loaded for other threads.</summary>
        public static ADKERROR AdkClose()
        {
            lock (sync)
            {
                if (tables == null) return Fail(NotOpen, "No company is open.");
                foreach (var t in TableNames) Save(Path.Combine(companyPath, t.Value + ".txt"), t.Key, tables[t.Key]);
                return Ok;
            }
        }

        static List<Record> Load(string file)
        {
            var list = new List<Record>();
            if (!File.Exists(file)) return list;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                bool isRow = line.StartsWith(">");
                var rec = new Record();
                foreach (string pair in line.Split('\t').Skip(isRow ? 1 : 0))
                {
                    int eq = pair.IndexOf('=');
                    rec.F[int.Parse(pair.Substring(0, eq), Inv)] = Unescape(pair.Substring(eq + 1));
                }
                if (isRow) list[list.Count - 1].Rows.Add(rec); else list.Add(rec);
            }
            return list;
        }

        static void Save(string file, int table, List<Record> records)
        {
            var lines = new List<string> { string.Format("# Visma ADK stand-in company, {0} (table {1}): a record a line, field=value pairs split by tabs; a line that starts with > is a row of the record above.", TableNames[table], table) };
            foreach (var rec in records)
            {
                lines.Add(Format(rec));
                lines.AddRange(rec.Rows.Select(r => ">\t" + Format(r)));
            }
            File.WriteAllLines(file, lines);
        }

        static string Format(Record rec)
        {
            return string.Join("\t", rec.F.OrderBy(p => p.Key).Select(p => p.Key.ToString(Inv) + "=" + Escape(p.Value)));
        }

        static string Escape(string v)
        {
            return v.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string v)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] != '\\' || i + 1 == v.Length) { sb.Append(v[i]); continue; }
                char c = v[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        // ---- Handles and row blocks ----

        public static int AdkCreateData(int db)
        {
            return NewHandle(new Handle { Table = db });
        }

        public static ADKERROR AdkDeleteStruct(int pData)
        {
            lock (sync)
            {
                return handles.Remove(pData) ? Ok : Fail(BadHandle, "Unknown data handle " + pData + ".");
            }
        }

        public static int AdkCreateDataRow(int db, int nRows)
        {
            return NewHandle(new Handle { Table = db, Block = Enumerable.Range(0, Math.Max(nRows, 0)).Select(i => new Record()).ToList() });
        }

        public static int AdkGetDataRow(int pRows, int row)
        {
            Handle block;
            lock (sync)
            {
                if (!handles.TryGetValue(pRows, out block) || block.Block == null || row < 0 || row >= block.Block.Count) return 0;
            }
            return NewHandle(new Handle { Table = block.Table, Buf = block.Block[row] });
        }

        public static ADKERROR AdkSetData(int pData, int field, int pRows)
        {
            return With(pData, h =>
            {
                Handle block;
                if (field != RowBlock || !handles.TryGetValue(pRows, out block) || block.Block == null)
                    return Fail(BadValue, "Field " + field + " takes a row block.");
                h.Buf.Rows = block.Block.ToList();
                return Ok;
            });
        }

        public static ADKERROR AdkGetData(int pData, int field, int row, ref int pRow)
        {
            int found = 0;
            var err = With(pData, h =>
            {
                if (field != RowBlock || row < 0 || row >= h.Buf.Rows.Count) return Fail(NotFound, "Row " + row + " does not exist.");
                found = NewHandle(new Handle { Table = h.Table + 1, Buf = h.Buf.Rows[row] });
                return Ok;
            });
            pRow = found;
            return err;
        }

        // ---- Field values ----

        public static ADKERROR AdkSetStr(int pData, int field, ref string value)
        {
            string v = value ?? "";
            return With(pData, h =>
            {
                if ((h.Table == OrderRows || h.Table == InvoiceRows) && field == 0 && v != "")
                {
                    var article = ByKey(Articles, v);
                    if (article == null) return Fail(NotFound, "Article [" + v + "] does not exist.");
                    if (h.Buf.Get(14) == "") h.Buf.F[14] = article.Get(1);
                }
                h.Buf.F[field] = v;
                return Ok;
            });
        }

        public static ADKERROR AdkGetStr(int pData, int field, ref string value, int length)
        {
            string v = null;
            var err = With(pData, h => { v = h.Buf.Get(field); return Ok; });
            if (v != null) value = v.Length > length ? v.Substring(0, length) : v;
            return err;
        }

        public static ADKERROR AdkSetDouble(int pData, int field, double value)
        {
            return With(pData, h =>
            {
                if (field == RowCount)
                {
                    int n = (int)value;
                    if (h.Buf.Rows.Count > n) h.Buf.Rows.RemoveRange(n, h.Buf.Rows.Count - n);
                    while (h.Buf.Rows.Count < n) h.Buf.Rows.Add(new Record());
                }
                else
                {
                    h.Buf.F[field] = value.ToString("R", Inv);
                }
                return Ok;
            });
        }

        public static ADKERROR AdkGetDouble(int pData, int field, ref double value)
        {
            double v = 0;
            var err = With(pData, h =>
            {
                if (field == RowCount) v = h.Buf.Rows.Count;
                else if (h.Table == Articles && field == Price) v = ListPrice(h.Buf);
                else v = h.Buf.Num(field);
                return Ok;
            });
            value = v;
            return err;
        }

        public static ADKERROR AdkSetBool(int pData, int field, int value)
        {
            return With(pData, h => { h.Buf.F[field] = value != 0 ? "1" : "0"; return Ok; });
        }

        public static ADKERROR AdkGetBool(int pData, int field, ref int value)
        {
            int v = 0;
            var err = With(pData, h => { v = (int)h.Buf.Num(field); return Ok; });
            value = v;
            return err;
        }

        public static ADKERROR AdkSetDate(int pData, int field, int value)
        {
            return With(pData, h => { h.Buf.F[field] = value.ToString(Inv); return Ok; });
        }

        public static ADKERROR AdkGetDate(int pData, int field, ref int value)
        {
            int v = 0;
            var err = With(pData, h => { v = (int)h.Buf.Num(field); return Ok; });
            value = v;
            return err;
        }

        // ---- Dates: seconds since 1970-01-01 ----

        public static ADKERROR AdkDateToLong(ref string date, ref int value)
        {
            DateTime d;
            if (!DateTime.TryParseExact((date ?? "").Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" }, Inv, DateTimeStyles.None, out d))
                return Fail(BadValue, "[" + date + "] is not a date of the form yyyy-MM-dd.");
            value = (int)(d - Epoch).TotalSeconds;
            return Ok;
        }

        public static ADKERROR AdkLongToDate(int value, ref string date, int length)
        {
            date = Cut(Epoch.AddSeconds(value).ToString("yyyy-MM-dd", Inv), length);
            return Ok;
        }

        public static ADKERROR AdkLongToDateTime(int value, ref string date, int length)
        {
            date = Cut(Epoch.AddSeconds(value).ToString("yyyy-MM-dd HH:mm:ss", Inv), length);
            return Ok;
        }

        static string Cut(string v, int length)
        {
            return v.Length > length ? v.Substring(0, length) : v;
        }

        static string Now()
        {
            return ((int)(DateTime.Now - Epoch).TotalSeconds).ToString(Inv);
        }

        // ---- Moving and finding ----

        static int[] SortFields(Handle h, bool byKey)
        {
            var sort = byKey ? ADK_SORT_ORDER.ADK_SORT_BY_KEY : h.Sort;
            if (h.Table == PriceRows)
                return sort == ADK_SORT_ORDER.ADK_SORT_BY_SENSMOD ? new[] { 7, 1, 0 }
                    : sort == ADK_SORT_ORDER.ADK_SORT_BY_KEY ? new[] { 0, 1 } : new[] { 1, 0 };
            return sort == ADK_SORT_ORDER.ADK_SORT_BY_SENSMOD ? new[] { 75, 0 } : new[] { 0 };
        }

        /// <summary>Numbers compare as numbers, text without regard to case.</summary>
        static int Compare(Record a, Record b, int[] fields)
        {
            foreach (int f in fields)
            {
                string x = a.Get(f).Trim(), y = b.Get(f).Trim();
                double dx, dy;
                int c = double.TryParse(x, NumberStyles.Float, Inv, out dx) && double.TryParse(y, NumberStyles.Float, Inv, out dy)
                    ? dx.CompareTo(dy) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
            return 0;
        }

        static List<Record> Sorted(Handle h)
        {
            var fields = SortFields(h, false);
            var list = tables[h.Table].ToList();
            list.Sort((a, b) => Compare(a, b, fields));
            return list;
        }

        static ADKERROR Load(Handle h, Record rec)
        {
            if (rec == null) return Fail(EndOfFile, "No more records in table " + h.Table + ".");
            string priceList = h.Buf.Get(PriceList);
            h.Current = rec;
            h.Buf = rec.Copy();
            if (priceList != "") h.Buf.F[PriceList] = priceList;
            return Ok;
        }

        static ADKERROR Step(int pData, int step)
        {
            return With(pData, h =>
            {
                var list = Sorted(h);
                int at = h.Current == null ? -1 : list.IndexOf(h.Current);
                if (at < 0) return Fail(EndOfFile, "No current record in table " + h.Table + ".");
                int next = at + step;
                return Load(h, next >= 0 && next < list.Count ? list[next] : null);
            });
        }

        public static ADKERROR AdkFirst(int pData)
        {
            return With(pData, h => Load(h, Sorted(h).FirstOrDefault()));
        }

        public static ADKERROR AdkLast(int pData)
        {
            return With(pData, h => Load(h, Sorted(h).LastOrDefault()));
        }

        public static ADKERROR AdkNext(int pData)
        {
            return Step(pData, 1);
        }

        public static ADKERROR AdkPrevious(int pData)
        {
            return Step(pData, -1);
        }

        public static ADKERROR AdkSetSortOrder(int pData, ADK_SORT_ORDER order)
        {
            return With(pData, h => { h.Sort = order; return Ok; });
        }

        /// <summary>Finds the record whose key (field 0; on price rows 0 and 1) the buffer holds.</summary>
        public static ADKERROR AdkFind(int pData)
        {
            return With(pData, h => Find(h, SortFields(h, true)));
        }

        /// <summary>Finds by the key of the sort order set.</summary>
        public static ADKERROR AdkFind2(int pData, int index)
        {
            return With(pData, h => Find(h, SortFields(h, false).Where(f => f != 75 && f != 7).ToArray()));
        }

        static ADKERROR Find(Handle h, int[] fields)
        {
            var rec = Sorted(h).FirstOrDefault(r => Compare(r, h.Buf, fields) == 0);
            if (rec == null)
                return Fail(NotFound, string.Format("No record in table {0} has the key [{1}].", h.Table, string.Join(", ", fields.Select(f => h.Buf.Get(f)))));
            return Load(h, rec);
        }

        // ---- Writing ----

        public static ADKERROR AdkAdd(int pData)
        {
            return With(pData, h =>
            {
                var rec = h.Buf.Copy();
                var table = tables[h.Table];
                if (h.Table == Orders || h.Table == Invoices) rec.F[0] = NextNumber(table, 0);
                if (h.Table == Payments) rec.F[25] = NextNumber(table, 25);
                if (h.Table == Invoices && rec.Num(1) != 0)
                {
                    var order = tables[Orders].FirstOrDefault(o => o.Num(0) == rec.Num(1));
                    if (order == null) return Fail(NotFound, "Order " + rec.Get(1) + " does not exist.");
                    rec.F[14] = order.Get(14);
                    rec.Rows = order.Rows.Select(r => r.Copy()).ToList();
                    rec.Rows.ForEach(r => r.F[3] = r.Get(2));
                    order.F[2] = rec.F[0];
                }
                if (h.Table == Orders || h.Table == Invoices)
                {
                    var customer = ByKey(Customers, rec.Get(14));
                    if (customer == null) return Fail(NotFound, "Customer [" + rec.Get(14) + "] does not exist.");
                    if (rec.Get(15) == "") rec.F[15] = customer.Get(1);
                    WorkOut(rec);
                }
                if (h.Table != Payments && (rec.Get(0) == "" || table.Any(r => Compare(r, rec, SortFields(h, true)) == 0)))
                    return Fail(BadValue, "Table " + h.Table + " already has a record with the key [" + rec.Get(0) + "].");
                StoreArticle(h, rec);
                table.Add(rec);
                return Load(h, rec);
            });
        }

        public static ADKERROR AdkUpdate(int pData)
        {
            return With(pData, h =>
            {
                if (h.Current == null || !tables[h.Table].Contains(h.Current))
                    return Fail(NotFound, "No record has been read to update in table " + h.Table + ".");
                var rec = h.Buf.Copy();
                StoreArticle(h, rec);
                if (h.Table == Orders || h.Table == Invoices) WorkOut(rec);
                h.Current.F = rec.F;
                h.Current.Rows = rec.Rows;
                return Ok;
            });
        }

        static Record KeyOf(string key)
        {
            var r = new Record();
            r.F[0] = key;
            return r;
        }

        static Record ByKey(int table, string key)
        {
            return tables[table].FirstOrDefault(r => Compare(r, KeyOf(key), new[] { 0 }) == 0);
        }

        /// <summary>The account of an article, which holds its VAT percent (field 3); null when either is missing.</summary>
        static Record AccountOf(Record article)
        {
            return article == null ? null : ByKey(Accounts, article.Get(5));
        }

        /// <summary>
        /// What Visma works out when an order or invoice is written. VAT codes 1-4 (52-55) are the
        /// company's VAT percents, highest first. Whether prices include VAT (41) comes from the
        /// customer's price list unless set. Each article row gets its VAT code (16, "0" for none) and
        /// its total without VAT (9): quantity times price, less the discount (an amount when field 8
        /// is 1, else a percent). The head sums the rows without VAT (98) and their VAT (99).
        /// </summary>
        static void WorkOut(Record rec)
        {
            var codes = tables[Accounts].Select(a => a.Num(3)).Where(v => v > 0).Distinct().OrderByDescending(v => v).Take(4).ToList();
            for (int i = 0; i < 4; i++) rec.F[52 + i] = (i < codes.Count ? codes[i] : 0).ToString("R", Inv);
            if (rec.Get(41) == "")
            {
                var customer = ByKey(Customers, rec.Get(14));
                var priceList = customer == null ? null : ByKey(PriceLists, customer.Get(43));
                rec.F[41] = priceList != null && priceList.Num(4) != 0 ? "1" : "0";
            }
            double sum = 0, vatSum = 0;
            foreach (var row in rec.Rows.Where(r => r.Get(0) != ""))
            {
                var account = AccountOf(ByKey(Articles, row.Get(0)));
                double vat = account == null ? 0 : account.Num(3);
                double gross = row.Num(3) * row.Num(5);
                double total = row.Num(8) == 1 ? gross - row.Num(7) : gross * (1 - row.Num(7) / 100);
                if (rec.Num(41) != 0) total /= 1 + vat / 100;
                total = Math.Round(total, 2);
                row.F[16] = (codes.IndexOf(vat) + 1).ToString(Inv);
                row.F[9] = total.ToString("R", Inv);
                sum += total;
                vatSum += Math.Round(total * vat / 100, 2);
            }
            rec.F[98] = Math.Round(sum, 2).ToString("R", Inv);
            rec.F[99] = Math.Round(vatSum, 2).ToString("R", Inv);
        }

        static string NextNumber(List<Record> table, int field)
        {
            return (table.Select(r => r.Num(field)).DefaultIfEmpty(0).Max() + 1).ToString(Inv);
        }

        /// <summary>
        /// An article keeps its prices in the price rows: the price set in field 45 goes to the row of
        /// the price list in field 44, stamped when it changes. The article's own change time is field 75.
        /// </summary>
        static void StoreArticle(Handle h, Record rec)
        {
            if (h.Table != Articles) return;
            string priceList = rec.Get(PriceList), price = rec.Get(Price);
            rec.F.Remove(PriceList);
            rec.F.Remove(Price);
            rec.F[75] = Now();
            if (priceList == "" || price == "") return;
            var row = PriceRow(priceList, rec.Get(0));
            if (row == null)
            {
                row = new Record();
                row.F[0] = priceList;
                row.F[1] = rec.Get(0);
                tables[PriceRows].Add(row);
            }
            if (row.Get(PriceRowPrice) == price) return;
            row.F[PriceRowPrice] = price;
            row.F[7] = Now();
        }

        static Record PriceRow(string priceList, string article)
        {
            var key = new Record();
            key.F[0] = priceList;
            key.F[1] = article;
            return tables[PriceRows].FirstOrDefault(r => Compare(r, key, new[] { 0, 1 }) == 0);
        }

        static double ListPrice(Record article)
        {
            var row = PriceRow(article.Get(PriceList), article.Get(0));
            return row == null ? 0 : row.Num(PriceRowPrice);
        }

        // ---- Lookups and errors ----

        public static ADKERROR AdkGetVatpercentOnArticle(ref string article, ref double vat)
        {
            string number = (article ?? "").Trim();
            double v = 0;
            ADKERROR err;
            lock (sync)
            {
                if (tables == null) return Fail(NotOpen, "No company is open.");
                var account = AccountOf(ByKey(Articles, number));
                if (account == null) err = Fail(NotFound, "No VAT is known for article [" + number + "].");
                else { v = account.Num(3); err = Ok; }
            }
            vat = v;
            return err;
        }

        public static ADKERROR AdkGetErrorText(ref ADKERROR error, int errorType, ref string text, int length)
        {
            text = Cut(error.sText ?? ("Error " + error.lRc + "."), length);
            return Ok;
        }
    }
}
