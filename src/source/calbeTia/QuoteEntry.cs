namespace calbeTia {
    // 報價 (ClsBroker.執行報價)
    public class QuoteEntry {
    }
}
