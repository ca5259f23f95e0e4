/*
 * Starts the WPF application as a single instance, picks the program data folder from the command
 * line and builds the Controller on startup. Main holds a named mutex for the whole run, so a
 * second launch only shows a message and returns. Startup resolves the data folder, seeding a
 * custom folder with copies of the default folder's files, and then sets the UI culture. On exit
 * the product license is disposed and the controller shut down, and RestartOnShutDown makes the
 * exit handler launch a new process. Unhandled exceptions are shown in a message box before the
 * application shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Sydevan.ALDETIX.Properties;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        Controller controller;
        /// <summary>
        /// Read only in Application_Exit; when true, a fresh process is started after the cleanup
        /// there.
        /// </summary>
        bool restartOnShutDown = false;
        public bool RestartOnShutDown
        {
            get { return restartOnShutDown; }
            set { restartOnShutDown = value; }
        }

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            //Restrict to one instance of the program running
            bool mutexGranted = true;
            // The out value is true only when this call created the mutex, so it is false when
            // another process in the same session already holds the name, since the Local prefix
            // scopes it to the session. The using block keeps the mutex alive until Run returns.
            using (var mutex = new System.Threading.Mutex(true, "Local\\ALDETIX_0D36E4C9-399D-4b05-BDA3-EE059FB77E8D", out mutexGranted))
            {
                if (mutexGranted)
                {
                    var application = new App();
                    application.Run();
                }
                else
                {
                    MessageBox.Show(Sydevan.ALDETIX.Properties.Resources.AnInstanceOfALDETIXIsAlreadyRunning);
                }
            }
        }

        /// <summary>
        /// The data path is resolved, and any seeding copy done, before the controller is
        /// constructed, so an invalid argument throws from here.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Add the event handler for unhandled exceptions of the application domain.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            controller = new Controller(getProgramDataPath(e.Args));
            // Set after the controller exists because the culture is read through Controller.
            System.Threading.Thread.CurrentThread.CurrentUICulture = Controller.UICulture;
        }

        public Controller Controller
        {
            get { return controller; }
        }

        /// <summary>
        /// Only the first argument is used. It must be /ProgramData=path, with the name
        /// case-insensitive, and any other form throws. With no arguments the result is
        /// CommonApplicationData\Sydevan\ALDETIX.
        /// </summary>
        private string getProgramDataPath(string[] arg)
        {
            string aldetixAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sydevan\\ALDETIX");
            if (arg is null || arg.Length == 0)
            {
                return aldetixAppData;
            }

            string parameter = arg[0];

            // Parse program data argument. To set program data from the command line:
            //      e.g. ALDETIXStationWatcher.exe /ProgramData=D:\TestPath
            //      /ProgramData=%AppData%\Sydevan\TestPath
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(parameter, @"^/(?<parameterName>\w+)=(?<ProgramDataPath>.*)");
            if (m.Success)
            {
                var parameterName = m.Groups["parameterName"].Value;
                if (string.Equals(parameterName, "ProgramData", StringComparison.InvariantCultureIgnoreCase))
                {
                    var newDataDir = m.Groups["ProgramDataPath"].Value;
                    // Expansion runs only when the path holds a '%', so /ProgramData=%AppData%\x
                    // becomes the roaming AppData folder plus \x, while a literal path is used as
                    // typed.
                    if (newDataDir.Contains('%'))
                    {
                        newDataDir = Environment.ExpandEnvironmentVariables(newDataDir);
                    }
                    if (!System.IO.Directory.Exists(newDataDir))
                    {
                        CreateDir(newDataDir);
                    }
                    // Compared as text, ignoring case; for a different folder, the default
                    // folder's tree is copied into the custom one, leaving out .zip files and
                    // names starting with '.'.
                    if (!newDataDir.Equals(aldetixAppData, StringComparison.CurrentCultureIgnoreCase))
                    {
                        XCopy(newDataDir, aldetixAppData, false, new string[] { ".zip" });
                    }
                    return newDataDir;
                }
                else
                {
                    throw new Exception(string.Format(Sydevan.ALDETIX.Properties.Resources.NotAValidALDETIXCommandLineParameterX0, parameterName));
                }
            }
            throw new Exception(string.Format(Sydevan.ALDETIX.Properties.Resources.NotAValidALDETIXCommandLineArgumentX0, parameter));
        }

        /// <summary>
        /// Returns false, after showing the error in a message box titled with the path, when the
        /// directory cannot be created; an existing directory counts as success.
        /// </summary>
        public static bool CreateDir(string dirpath)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dirpath);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, dirpath);
                return false;
            }
        }

        /// <summary>
        /// Copies the tree under srcpath into destpath (destination comes first) and returns how
        /// many files were copied. Example: a.txt, b.ZIP, .cfg and sub\c.txt with excludeext
        /// {".zip"} copy a.txt and sub\c.txt, returning 2.
        /// </summary>
        public static int XCopy(string destpath, string srcpath, bool bOverwrite, string[] excludeext = null)
        {
            // Each level creates its destination first; if that fails, the whole subtree counts 0.
            if (!CreateDir(destpath))
            {
                return 0;
            }
            int copies = 0;
            var dirinfo = new System.IO.DirectoryInfo(srcpath);
            foreach (System.IO.FileInfo fT in dirinfo.GetFiles())
            {
                bool shouldCopy = !fT.Name.StartsWith(".");
                // The extension includes its leading dot and is compared ignoring case.
                if (excludeext is not null && excludeext.Contains(fT.Extension, StringComparer.OrdinalIgnoreCase))
                {
                    shouldCopy = false;
                }
                if (shouldCopy)
                {
                    string destpath2 = System.IO.Path.Combine(destpath, fT.Name);
                    try
                    {
                        // A failed copy, for instance when the target file already exists, since
                        // CopyTo does not overwrite, is skipped without being counted.
                        fT.CopyTo(destpath2); copies++;
                    }
                    catch (Exception) { }
                }
            }
            var dirArr = dirinfo.GetDirectories();
            foreach (System.IO.DirectoryInfo dirT in dirArr)
            {
                string target2 = System.IO.Path.Combine(destpath, dirT.Name);
                // Recursion adds each subfolder's count to this level's total.
                copies += XCopy(target2, dirT.FullName, bOverwrite, excludeext);
            }
            return copies;
        }

        private static void DeActivateProductLicense()
        {
            if (Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default is not null)
            {
                Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.Dispose();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // If disposing the license throws, ShutDown is not reached; the error is shown and
                // the finally block still handles the restart.
                DeActivateProductLicense();
                controller.ShutDown();
            }
            catch (Exception ex)
            {
                ShowExceptionMessage(ex.ToString());
            }
            finally
            {
                // The restart passes the original arguments on, quoted, so /ProgramData is kept.
                if (RestartOnShutDown)
                {
                    //Restart ALDETIX
                    System.Diagnostics.Process.Start(Environment.GetCommandLineArgs()[0], string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"")));
                }
            }
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowExceptionMessage(e.Exception.ToString());
            // Marking it handled stops WPF's default termination, and Shutdown then ends the
            // application through the normal exit path, raising Exit.
            e.Handled = true;
            Application.Current.Shutdown();
        }

        void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot stop the process from terminating; it only gives a chance to show
            // the error first.
            ShowExceptionMessage(e.ExceptionObject.ToString());
            Application.Current.Shutdown();
        }

        public static void ShowExceptionMessage(string message)
        {
            MessageBox.Show(message, "ALDETIX Unhandled Exception", MessageBoxButton.OK);
        }
    }
}
