/*
 * Builds broker report text from the field-name and width tables each parser exposes, then checks
 * that the parsers read the values back. The formats covered are fixed-width records sized by byte
 * count, a futures balance made of a header and repeated records, and comma-separated stock
 * balance lists framed by a count and a status. Also covered are a 48-field comma record,
 * key-value text, and the conversion of month-coded futures ids. Record and Row leave unnamed
 * fields empty, so each test sets only the fields it checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Core.ModelsCapital;
using Core.SinoModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Core.Tests
{
    public class ParserTests
    {
        /// <summary>A fixed-width record as the broker sends it: each field padded to its width, a Chinese character taking two (Big5) bytes.</summary>
        private static string Record(string[] aNames, int[] aWidths, params (string Name, string Value)[] aValues)
        {
            var tRecord = new StringBuilder();
            for (int i = 0; i < aNames.Length; i++)
            {
                // A field not named in aValues gets empty text and is padded to its full width.
                string tValue = aValues.FirstOrDefault(x => x.Name == aNames[i]).Value ?? "";
                // Each character above 128 takes one less padding space. Four such characters
                // therefore make the text four characters shorter than the field width, while it
                // still fills that width by byte count.
                tRecord.Append(tValue.PadRight(aWidths[i] - tValue.Count(c => c > 128)));
            }
            return tRecord.ToString();
        }

        /// <summary>A comma-separated row with the named fields set and the others empty.</summary>
        private static string Row(string[] aNames, params (string Name, string Value)[] aValues)
        {
            return string.Join(",", aNames.Select(n => aValues.FirstOrDefault(x => x.Name == n).Value ?? ""));
        }

        [Fact]
        public void SinoReportsReadFieldsPastDoubleWidthText()
        {
            SinoResponseStock tStock = SinoResponseStock.Parse(Record(SinoResponseStock.OrderArray, SinoResponseStock.SizeArray,
                ("stock_id", "2330"), ("ord_seq", "A00001"), ("ord_status", "00"), ("msg", "委託成功"), ("ord_knd", "0")));
            // Values come back with their padding, as the stock_id of 2330 plus two spaces shows.
            Assert.Equal(("2330  ", "A00001", "00", "0"), (tStock.stock_id, tStock.ord_seq, tStock.ord_status, tStock.ord_knd));

            SinoResponseFuture tFuture = SinoResponseFuture.Parse(Record(SinoResponseFuture.OrderArray, SinoResponseFuture.SizeArray,
                ("stock_id", "TXFL4"), ("ord_bs", "B"), ("ord_seq", "F00002"), ("err_code", "0000"), ("msg", "下單成功")));
            Assert.Equal(("TXFL4     ", "B", "F00002", "0000"), (tFuture.stock_id, tFuture.ord_bs, tFuture.ord_seq, tFuture.err_code));

            string tEventText = Record(SinoResponseEvent.OrderArray, SinoResponseEvent.SizeArray,
                ("Branch", "F0200000"), ("OrderNo", "k0001"), ("OrderSenq", "F00002"), ("Code", "TXFL4"), ("Qty", "2"), ("ErrorMSG", "委託成功"), ("Web_id", "P"), ("MarketPriceFlag", "Y"));
            SinoResponseEvent tEvent = SinoResponseEvent.Parse(tEventText);
            Assert.Equal(("F0200000", "k0001", "F00002", "TXFL4", "2", "委託成功", "P", "Y"),
                (tEvent.Branch, tEvent.OrderNo, tEvent.OrderSenq, tEvent.Code, tEvent.Qty, Encrypt.RemoveAnySpace(tEvent.ErrorMSG), tEvent.Web_id, tEvent.MarketPriceFlag));
            // Text three characters short of the full record width is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => SinoResponseEvent.Parse(tEventText.Substring(0, tEventText.Length - 3)));
        }

        [Fact]
        public void FutureBalanceSumReadsHeaderThenEveryWholeRecord()
        {
            // A header, two records, then a tail too short to be a record, which the parser skips.
            string tText = Record(FutureQueryHeader.OrderArray, FutureQueryHeader.SizeArray, ("flag", "0000"), ("vol_total", "3"), ("count", "2"))
                + Record(FutureQueryRecord.OrderArray, FutureQueryRecord.SizeArray, ("code", "MXFA5"), ("ord_bs", "S"), ("ord_type", "新"), ("vol", "2"), ("avg_price", "17890.5"), ("mtamt", "1234567890.12345"))
                + Record(FutureQueryRecord.OrderArray, FutureQueryRecord.SizeArray, ("code", "TXO17000L4"), ("ord_bs", "B"), ("vol", "1"), ("avg_price", "120"))
                + "partial";

            var tSum = new FutureBalanceSum(tText);

            Assert.Equal(("3", "2"), (tSum.FutureQueryHeader.vol_total, tSum.FutureQueryHeader.count));
            // The MXFA5 code is read back as MTX01, so record codes are converted during parsing.
            Assert.Equal(new[] { ("MTX01", "S", "2", "17890.5"), ("TXO17000L4", "B", "1", "120") },
                tSum.FutureQueryRecordList.Select(x => (x.code, x.ord_bs, x.vol, x.avg_price)));
            // The long mtamt value keeps every digit, because it is kept as text.
            Assert.Equal("1234567890.12345", tSum.FutureQueryRecordList[0].mtamt);
        }

        [Fact]
        public void StockBalancesSplitItemsSummaryAndStatus()
        {
            string[] tSumNames = StockBalanceSumItem.iOrderArray;
            // The text starts with the item count in brackets, then each item row, a summary row,
            // the status code and the status message, all joined by commas.
            string tSumText = string.Join(",", "[2]",
                Row(tSumNames, ("stock", "2330"), ("ttype", "0"), ("real_qty", "2000")),
                Row(tSumNames, ("stock", "2317"), ("ttype", "3"), ("real_qty", "-1000")),
                Row(tSumNames, ("stock", "合計")), "0", "查詢成功");

            var tSum = new StockBalanceSum(tSumText);
            // itemSize comes from the [2] prefix, and the 合計 row lands in Summary instead of
            // ItemList.
            Assert.Equal((2, "0", "查詢成功", "合計"), (tSum.itemSize, tSum.statusCode, tSum.statusMessage, tSum.Summary.stock));
            Assert.Equal(new[] { ("2330", "0", "2000"), ("2317", "3", "-1000") }, tSum.ItemList.Select(x => (x.stock, x.ttype, x.real_qty)));

            string[] tDetailNames = StockBalanceDetailItem.iOrderArray;
            string tDetailText = string.Join(",", "[2]",
                Row(tDetailNames, ("tdate", "20240102"), ("stock", "2330"), ("bqty", "1000"), ("mamt", "-100000")),
                Row(tDetailNames, ("tdate", "20240103"), ("stock", "2330"), ("bqty", "1000"), ("mamt", "-110000")), "0", "OK");

            var tDetail = new StockBalanceDetail(tDetailText);
            // Qty sums bqty to 2000, and AvePrice is the negated sum of mamt divided by Qty:
            // 210000 / 2000 = 105.
            Assert.Equal((2000, 105m, "20240102", "0", "OK"), (tDetail.Qty, tDetail.AvePrice, tDetail.ItemList[0].tdate, tDetail.statusCode, tDetail.statusMessage));
            // Large values keep exact decimals: 3000500000 / 2000000 = 1500.25.
            Assert.Equal(1500.25m, new StockBalanceDetail(string.Join(",", "[1]", Row(tDetailNames, ("bqty", "2000000"), ("mamt", "-3000500000")), "0", "OK")).AvePrice);
        }

        [Fact]
        public void SinoOrderConverterWritesFutureMonthAsLetterAndYearDigit()
        {
            // The ids are built from the clock, so the expectations hold in any month.
            DateTime tNow = DateTime.Now;
            var tThisMonth = new TradingOrder(new TradingProduct { StockId = "MTX" + tNow.Month.ToString("D2"), ProductType = ProductType.期貨 });
            // (Month + 10) % 12 + 1 is the previous month: in May it yields 04, and in January it
            // yields 12.
            var tLastMonth = new TradingOrder(new TradingProduct { StockId = "TX" + ((tNow.Month + 10) % 12 + 1).ToString("D2"), ProductType = ProductType.期貨 });
            var tStock = new TradingOrder(new TradingProduct { StockId = "2330", ProductType = ProductType.股票 });

            // Month n becomes the nth letter followed by the year's last digit. A month earlier
            // than the current one is taken as next year's contract: in May, TX04 maps to TXD with
            // next year's digit, while in January TX12 keeps this year's digit. Stock ids pass
            // through unchanged.
            Assert.Equal("MTX" + (char)('A' + tNow.Month - 1) + tNow.Year % 10, SinoIdToCapitalIdConverter.OrderConverter(tThisMonth).StockId);
            Assert.Equal("TX" + (char)('A' + (tNow.Month + 10) % 12) + (tNow.Month == 1 ? tNow.Year : tNow.Year + 1) % 10, SinoIdToCapitalIdConverter.OrderConverter(tLastMonth).StockId);
            Assert.Equal("2330", SinoIdToCapitalIdConverter.OrderConverter(tStock).StockId);
        }

        [Fact]
        public void CapitalNewDataMapsEachOf48FieldsInOrder()
        {
            // Reflection lists the 48 public fields in declaration order, and field i must hold
            // the text of column i.
            var tFields = typeof(NewData.DataCap).GetFields();
            NewData.DataCap tData = NewData.Parse(string.Join(",", Enumerable.Range(0, 48).Select(i => "v" + i)));

            Assert.Equal(48, tFields.Length);
            Assert.All(Enumerable.Range(0, 48), i => Assert.Equal("v" + i, tFields[i].GetValue(tData)));
            // Forty-seven empty columns, or empty text, throw ArgumentException.
            Assert.Throws<ArgumentException>(() => NewData.Parse(string.Join(",", new string[47])));
            Assert.Throws<ArgumentException>(() => NewData.Parse(""));
        }

        [Fact]
        public void KeyValueTextSplitsOnTheFirstSeparatorAndSkipsKeylessParts()
        {
            // Each part splits at its first '=' only, so Target keeps a=b; a part with an empty
            // key or with no separator is dropped.
            JObject tObject = CommandStructure.String2JObject("Command=Long;Target=a=b;=x;Symbol", ';', '=');
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"Command\":\"Long\",\"Target\":\"a=b\"}"), tObject));

            // Parts are trimmed. The empty part and =x are skipped, and E= with an empty value is
            // left out too.
            List<KeyValuePair<string, string>> tPairs = CertUtility.ParsePairList("CN=A123456789, OU=KGI, O=Test Co,,=x,E=", ',', '=');
            Assert.Equal(new[] { ("CN", "A123456789"), ("OU", "KGI"), ("O", "Test Co") }, tPairs.Select(x => (x.Key, x.Value)));
        }
    }
}
