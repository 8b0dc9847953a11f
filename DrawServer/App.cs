/*
 * Boots the WPF application on an STA thread, with MainWindow.xaml as its startup window.
 */
using System;
using System.Windows;

namespace DrawServer {
    public class App : Application {
        [System.Diagnostics.DebuggerNonUserCode]  
        public void InitializeComponent() {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }
        
        [System.Diagnostics.DebuggerNonUserCode]  
        [System.STAThreadAttribute()]
        public static void Main() {
            App app = new App();
            // StartupUri must be set before Run, which opens that window.
            app.InitializeComponent();
            app.Run();
        }
    }
}
