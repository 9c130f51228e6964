namespace EvroNex {
    
    
    public partial class App : System.Windows.Application {
    }
}
