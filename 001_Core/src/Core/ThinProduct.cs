/*
 * A light product identity compared by StockId and Margin only. Both Equals overloads and
 * GetHashCode use just those two members, so DisplayName, StockExchange and ProductType do not
 * affect equality. Equals accepts any iTradingProduct, so an object of another implementing class
 * with the same stock id and margin counts as equal. GetMarginString turns a stock's margin kind
 * into a short label.
 */
using System;
using System.ComponentModel;

namespace Core
{
    public class ThinProduct : iTradingProduct, IEquatable<iTradingProduct>
    {
        public string DisplayName { get; set; } = String.Empty;
        public string StockId { get; set; } = String.Empty;
        public string StockExchange { get; set; } = "TW";
        public ProductType ProductType { get; set; } = ProductType.Unknow;

        public Margin Margin { get; set; }

        public override bool Equals(object obj)
        {
            iTradingProduct dataItem = obj as iTradingProduct;
            return (null != dataItem) && this.Equals(dataItem);
        }

        public override int GetHashCode()
        {
            // XOR of the same two members that Equals compares keeps equal products hashing alike;
            // a null StockId throws here.
            return this.StockId.GetHashCode() ^
                   this.Margin.GetHashCode();
        }

        public bool Equals(iTradingProduct other)
        {
            if (this == null)
            {
                return false;
            }
            else if (other == null)
            {
                return false;
            }
            else
            {
                // String.Equals is ordinal and case-sensitive, so ids that differ only in case
                // count as different products.
                return this.StockId.Equals(other.StockId) &&
                       this.Margin == other.Margin;
            }
        }

        public static String GetMarginString(iTradingProduct aTradingProduct)
        {
            String aHouHuanMargin = String.Empty;
            // Only products of the stock type get a label; any other type, Margin.None, or an
            // unlisted margin returns an empty string.
            if (aTradingProduct.ProductType == ProductType.股票)
            {
                switch (aTradingProduct.Margin)
                {
                    case Margin.None:
                        break;
                    case Margin.MarginTrading:
                        aHouHuanMargin = "資買";
                        break;
                    case Margin.ShortSelling:
                        aHouHuanMargin = "券賣";
                        break;
                    case Margin.MarginDayTrade:
                        aHouHuanMargin = "資券沖";
                        break;
                    default:
                        break;
                }
            }
            return aHouHuanMargin;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", this.DisplayName, this.StockId, this.ProductType);
        }
    }
}
