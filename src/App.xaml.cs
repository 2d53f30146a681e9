using System.Windows;

namespace WpfParseSql {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
    }
    
}
