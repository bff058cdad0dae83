/*
 * Turns one comma-separated text row into a DataCap struct of 48 string fields. Parse rejects null
 * or empty input, splits the row on every comma, requires exactly 48 pieces, and copies them by
 * position into the struct. Values are kept as raw text, with no trimming or type conversion.
 * DataCap holds only data; callers read its fields as plain strings.
 */
using System;

namespace Core.ModelsCapital
{
    public class NewData
    {
        /// <summary>
        /// Value type whose declaration order matches Parse's indexes, so field n takes piece n.
        /// Adding a field means changing both the count check and the mapping.
        /// </summary>
        public struct DataCap
        {
            public string KeyNo;//策略名稱
            public string MarketType;
            public string Type;
            public string OrderErr;
            public string Broker;
            public string CustNo;
            public string BuySell;
            public string ExchangeID;
            public string ComId;
            public string StrikePrice;
            public string OrderNo;
            /// <summary>
            /// The three Price, Numerator and Denominator groups take consecutive pieces 11-13,
            /// 14-16 and 17-19.
            /// </summary>
            public string Price;
            public string Numerator;
            public string Denominator;
            public string Price1;
            public string Numerator1;
            public string Denominator1;
            public string Price2;
            public string Numerator2;
            public string Denominator2;
            public string Qty;
            public string BeforeQty;
            public string AfterQty;
            public string Date;
            public string Time;
            public string OkSeq;
            public string SubID;
            public string SaleNo;
            public string Agent;
            public string TradeDate;
            public string MsgNo;
            public string PreOrder;
            /// <summary>
            /// ComId1, YearMonth1 and StrikePrice1 take pieces 32-34, and the matching second group
            /// takes 35-37.
            /// </summary>
            public string ComId1;
            public string YearMonth1;
            public string StrikePrice1;
            public string ComId2;
            public string YearMonth2;
            public string StrikePrice2;
            public string ExecutionNo;
            public string PriceSymbol;
            public string Reserved;
            public string OrderEffective; //有效時間
            public string CallPut;
            public string OrderSeq;
            public string ErrorMsg;
            public string CancelOrderMarkByExchange;
            public string ExchangeTandemMsg;
            public string SeqNo;
        }

        /// <summary>
        /// Throws ArgumentException on bad input and otherwise returns a newly filled struct.
        /// </summary>
        public static DataCap Parse(string csvRow)
        {
            // A whitespace-only row passes this check and is rejected later by the count check,
            // because " " splits into one piece.
            if (string.IsNullOrEmpty(csvRow))
            {
                throw new ArgumentException("Input string cannot be null or empty.", "csvRow");
            }
            // The split keeps empty pieces and has no quoting. "a,,b" gives 3 pieces, and a comma
            // inside a value adds an extra piece.
            var fields = csvRow.Split(',');
            // Both too few and too many pieces are rejected. A row of 47 commas gives 48 empty
            // strings and passes, while a trailing 48th comma makes 49 pieces and fails.
            if (fields.Length != 48)
            {
                throw new ArgumentException("Input string has the wrong number of fields.", "csvRow");
            }
            return new DataCap
            {
                KeyNo = fields[0],
                MarketType = fields[1],
                Type = fields[2],
                OrderErr = fields[3],
                Broker = fields[4],
                CustNo = fields[5],
                BuySell = fields[6],
                ExchangeID = fields[7],
                ComId = fields[8],
                StrikePrice = fields[9],
                OrderNo = fields[10],
                Price = fields[11],
                Numerator = fields[12],
                Denominator = fields[13],
                Price1 = fields[14],
                Numerator1 = fields[15],
                Denominator1 = fields[16],
                Price2 = fields[17],
                Numerator2 = fields[18],
                Denominator2 = fields[19],
                Qty = fields[20],
                BeforeQty = fields[21],
                AfterQty = fields[22],
                Date = fields[23],
                Time = fields[24],
                OkSeq = fields[25],
                SubID = fields[26],
                SaleNo = fields[27],
                Agent = fields[28],
                TradeDate = fields[29],
                MsgNo = fields[30],
                PreOrder = fields[31],
                ComId1 = fields[32],
                YearMonth1 = fields[33],
                StrikePrice1 = fields[34],
                ComId2 = fields[35],
                YearMonth2 = fields[36],
                StrikePrice2 = fields[37],
                ExecutionNo = fields[38],
                PriceSymbol = fields[39],
                Reserved = fields[40],
                OrderEffective = fields[41],
                CallPut = fields[42],
                OrderSeq = fields[43],
                ErrorMsg = fields[44],
                CancelOrderMarkByExchange = fields[45],
                ExchangeTandemMsg = fields[46],
                SeqNo = fields[47]
            };
        }
    }
}
