/*
 * Shows a WPF window bound to the given PelvoTo object, and on a button click opens the license
 * file at its configured path in Notepad if that file exists.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Sydevan.SydevanLibrary.PelvoTo.UI
{
    public partial class PelvoToWindow : Window
    {
        public PelvoTo PelvoTo { get; private set; }

        public PelvoToWindow(PelvoTo appInfo)
        {
            PelvoTo = appInfo;
            // Bindings declared in the XAML resolve against this PelvoTo object.
            DataContext = PelvoTo;

            InitializeComponent();

        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            string filePath = PelvoTo.ProductLicenseActivation.SydevanLicensePath;
            // A missing file is silently ignored.
            if (File.Exists(filePath))
            {
                Process.Start("notepad.exe", filePath);
            }
        }
    }
}
