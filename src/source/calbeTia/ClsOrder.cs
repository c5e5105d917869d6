/*
 * An order request holds a symbol and a signed size that buys or sells.
 */
namespace calbeTia {
    public class ClsOrder {
        //------------------
        public string symbol {
            get; set;
        }
        //------------------
        // 下單量: 正數買進, 負數賣出
        public decimal size {
            get; set;
        }
    }
}
