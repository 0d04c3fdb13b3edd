using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.UsbLibrary {
    public class ProductInfo : IEquatable<ProductInfo> {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Article { get; private set; }
        /// <summary>
        /// For historical reasons, a serial no = 0 means don't take the serial no. into account for comparison
        /// </summary>
        public uint SerialNo { get; private set; }
        /// <summary>
        /// Each call returns a new instance with a null Article and SerialNo 0.
        /// </summary>
        public static ProductInfo Empty { get { return new ProductInfo(); } }

        private ProductInfo() {}

        public ProductInfo(string article, uint serialno = 0, string name = "", string desc = "") {
            Name = name;
            Description = desc;
            Article = article;
            SerialNo = serialno;
        }

        /// <summary>
        /// Copies the descriptive fields and replaces only the serial number.
        /// </summary>
        public ProductInfo(ProductInfo copyFrom, uint serialno) {
            Article = copyFrom.Article;
            Name = copyFrom.Name;
            Description = copyFrom.Description;
            SerialNo = serialno;
        }

        public bool Equals(ProductInfo other)
        {
            if (other == null)
            {
                return false;
            }

            // A zero serial matches any serial, so (A,1) equals (A,0) and (A,0) equals (A,2), but
            // (A,1) does not equal (A,2).
            if (SerialNo == 0 || other.SerialNo == 0)
            {
                // just compare the article no.
                return this.Article == other.Article;
            }

            return this.Article == other.Article && this.SerialNo == other.SerialNo;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProductInfo);
        }

        public override int GetHashCode()
        {
            // Only the article is hashed: a zero serial equals any serial, so equal objects can
            // differ in their serials.
            return (Article ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}, {1:D6}, {2}, {3}", Article, SerialNo, Name, Description);
        }
    }
}
