/*
 * Holds application-wide paths and start-up arguments. The constructor sets an application-data
 * folder and a library folder under the user's documents, and copies the command-line arguments
 * without the first one, the program path. SaveSettingsCommand only raises SaveSettingsEvent with
 * a null sender and null arguments, leaving the saving to subscribers.
 */
using System;
using System.ComponentModel.Composition;
using System.Waf.Applications;
using System.Waf.Foundation;
using System.Windows.Input;

namespace Common.Settings
{
    [Export("SettingsViewModel", typeof(SettingsViewModel))]
    public class SettingsViewModel
    {
        public SettingsViewModel()
        {
            AppDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Draravo", "CytaRia");
            SaveSettingsCommand = new DelegateCommand(() =>
            {
                if (SaveSettingsEvent != null)
                    SaveSettingsEvent(null, null);
            });
            LibraryFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "CytaRia");
            
            var startargs = Environment.GetCommandLineArgs();
            // With no extra arguments, CommandLineArgs stays null rather than an empty array.
            if (startargs.Length > 1)
            {
                int len = startargs.Length - 1;
                CommandLineArgs = new string[len];
                Array.Copy(startargs, 1, CommandLineArgs, 0, len);
            }
        }

        public string AppDataFolder { get; set; }
        public string LibraryFolder { get; set; }
        public ICommand SaveSettingsCommand { get; set; }
        public string[] CommandLineArgs { get; set; }

        public event EventHandler SaveSettingsEvent;
    }
}
