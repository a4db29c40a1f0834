using System;
using System.Windows;

namespace Restrictor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used as the caption of every message box the startup code shows.
        /// </summary>
        public static string AppName = "Restric'tor";

        // Start beim Programmstart
        // Die Optionen werden direkt hier interpretiert und das Hauptfenster entsprechend gesteuert.
        // Optionen:
        //      /NewHash <Datei>        Nach dem Start wird eine Hash-Regel für diese Datei angelegt
        //      /Silent                 wird ignoriert
        //      <Datei>                 Richtlinie aus dieser Datei importieren statt aus der Registry laden
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string newHashFile = null;
            string policyFileName = null;
            for (int i = 0; i < e.Args.Length; i++)
            {
                // Arguments starting with "/" or "-" are options. Any other argument is a policy
                // file name, and a later one replaces an earlier one.
                if (e.Args[i].StartsWith("/") || e.Args[i].StartsWith("-"))
                {
                    var option = e.Args[i].Substring(1);
                    if (String.Compare(option, "NewHash", true) == 0)
                    {
                        // Dateinamen aus dem Parameter übernehmen
                        if (i < e.Args.Length - 1)
                        {
                            // The pre-increment consumes the next argument as the file name, so
                            // the loop does not read it again as an option or a policy file.
                            newHashFile = e.Args[++i];
                        }
                        else
                        {
                            MessageBox.Show(String.Format("{0}: Fehlendes Argument", e.Args[i]),
                                    AppName,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation);
                        }
                    }
                    else if (String.Compare(option, "Silent", true) == 0)   // wird ignoriert
                    {
                    }
                    else
                    {
                        MessageBox.Show(String.Format("Unbekannte Befehlszeilenoption: {0}", e.Args[i]),
                                AppName,
                                MessageBoxButton.OK,
                                MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    // A whitespace-only name counts as none and falls back to the registry below.
                    policyFileName = e.Args[i];
                }
            }

            // Hauptfenster anzeigen und ggf. Hash hinzufügen
            var mainWindow = new MainWindow();
            mainWindow.Show();
            if (String.IsNullOrWhiteSpace(policyFileName))
            {
                // The policy is loaded or imported before the /NewHash rule is created, so that
                // rule is made after the policy is in place.
                mainWindow.LoadPolicyFromRegistry();
            }
            else
            {
                mainWindow.ImportPolicy(policyFileName);
            }
            if (!String.IsNullOrWhiteSpace(newHashFile))
            {
                mainWindow.CreateHashRule(newHashFile);
            }
        }
    }
}
