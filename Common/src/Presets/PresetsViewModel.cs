/*
 * Backs a preset drop-down that starts with a fixed "no item" entry and ends with a fixed "add"
 * entry, with user presets and then menu items kept between them. Picking the add entry does one
 * of two things. With IsSimpleFilePreset set, it copies a file chosen in an open dialog into
 * PresetsFolder. Otherwise it raises OnPresetAddStarted and waits for a name through
 * AddPresetCommand. Every selection is passed to OnPresetSelected. Outside file mode, the
 * selection is then sent back to the first entry unless the callback returns true.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Waf.Foundation;
using System.Windows.Data;
using System.Windows.Threading;
using System.Waf.Applications.Services;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Waf.Applications;

namespace Common.Presets
{
    public class PresetsViewModel : Model
    {
        #region Fields

        private ObservableCollection<IPreset> _presetsCollection;
        /// <summary>
        /// Of these callbacks, only OnPresetSelected's return value is used: true keeps the new
        /// selection instead of resetting it to the first entry.
        /// </summary>
        public PresetEvent OnPresetSelected;
        public PresetEvent OnPresetAddStarted;
        public PresetEvent OnPresetAdded;
        private string _noItemString;
        private string _addItemString;
        private bool _isWaitingForPresetName;
        /// <summary>
        /// The item that was selected just before the latest change; it is restored when the file
        /// dialog is cancelled.
        /// </summary>
        private IPreset _lastSelectedPreset;

        #endregion

        #region Properties

        public ICollectionView Presets { get; private set; }

        public string NoItemString { get { return _noItemString; } set { _noItemString = value; if (_presetsCollection.Count > 0) _presetsCollection[0].Name = value; } }
        /// <summary>
        /// Targets the fixed "add" entry, which stays last: presets and menu items are inserted
        /// before it.
        /// </summary>
        public string AddItemString { get { return _addItemString; } set { _addItemString = value; if (_presetsCollection.Count > 1) _presetsCollection[_presetsCollection.Count - 1].Name = value; } }

        public bool IsWaitingForPresetName { get { return _isWaitingForPresetName; } set { if (_isWaitingForPresetName != value) { _isWaitingForPresetName = value; RaisePropertyChanged("IsWaitingForPresetName"); } } }

        public string PresetsFolder { get; set; }
        #endregion

        #region Dependancies
        [Import("IFileDialogService", typeof(IFileDialogService))]
        public IFileDialogService FileDialogService { get; set; }
        #endregion

        #region Callbacks

        public delegate bool PresetEvent(IPreset preset);

        #endregion

        #region Constructor
        public PresetsViewModel()
        {
            // The two fixed entries are index 0, renamed by NoItemString, and the last entry,
            // renamed by AddItemString. Both are non-editable, so DeletePreset refuses them and
            // GetInsertIndex counts them out.
            _presetsCollection = new ObservableCollection<IPreset> { new SimplePreset() { IsEditable = false }, new SimplePreset() { IsEditable = false } };
            Presets = CollectionViewSource.GetDefaultView(_presetsCollection);

            DeletePresetCommand = new DelegateCommand(DeletePreset);
            AddPresetCommand = new DelegateCommand(AddPreset);
            CancelAddPresetCommand = new DelegateCommand(delegate
                {
                    IsWaitingForPresetName = false;
                });

            // The add entry is recognised only by its name equalling AddItemString while it is
            // non-editable.
            Presets.CurrentChanged += delegate
                {
                    var currentPreset = Presets.CurrentItem as IPreset;
                    if (currentPreset == null)
                        return;
                    if (currentPreset.Name == _addItemString && !currentPreset.IsEditable)
                    {
                        if (IsSimpleFilePreset)
                            GetPresetFromNewFile();
                        else
                            StartAddPreset();
                    }
                     // OnPresetSelected also receives the add entry itself. In file mode the
                     // handler stops here and leaves the selection to GetPresetFromNewFile.
                     // Otherwise an unlocked selection goes back to the first entry. That move is
                     // queued on the dispatcher so it runs after the current change has finished.
                     bool locked = false;
                    if (OnPresetSelected != null)
                        locked = OnPresetSelected(currentPreset);
                    if (IsSimpleFilePreset)
                        return;
                    if (!locked)
                        Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentToFirst()));
                };


            // Runs before the current item changes, so CurrentItem here is still the outgoing
            // selection.
            Presets.CurrentChanging += delegate
            {
                var currentPreset = Presets.CurrentItem as IPreset;
                _lastSelectedPreset = currentPreset;
            };
        }
        #endregion

        #region Preset files

        private void GetPresetFromNewFile()
        {
            if (FileDialogService == null)
                return;
            var extensions = "*.*";
            if (PossibleExtensions != null)
                extensions = string.Join(";*", PossibleExtensions);
            // PossibleExtensions entries are joined with ";*" into one filter pattern, so the
            // dialog's "*" prefix reaches each of them; "*.*" when none are set.
            FileDialogResult result = FileDialogService.ShowOpenFileDialog(new FileType(FileDescription, extensions));

            if (result == null || !result.IsValid || result.FileName == null)
            {
                // A cancelled or empty result puts the selection back on the item chosen before
                // the add entry.
                Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentTo(_lastSelectedPreset)));
                return;
            }
            SimplePreset newPreset;
            try
            {
                // CreateDirectory does nothing if the folder exists. File.Copy does not overwrite,
                // so a name already in the folder throws IOException, and then nothing is added.
                // The new entry keeps the file name with its extension.
                Directory.CreateDirectory(PresetsFolder);
                newPreset = new SimplePreset
                {
                    Name = Path.GetFileName(result.FileName),
                    IsEditable = true,
                    FilePath = Path.Combine(PresetsFolder, Path.GetFileName(result.FileName))
                };
                File.Copy(result.FileName, newPreset.FilePath);
            }
            catch (IOException)
            {
                return;
            }
            _presetsCollection.Insert(GetInsertIndex(), newPreset);
            Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentTo(newPreset)));
        }

        public bool IsSimpleFilePreset { get; set; }
        public string FileDescription { get; set; }
        public string[] PossibleExtensions { get; set; }

        private void DeletePreset(object o)
        {
            var preset = o as IPreset;
            // Only editable entries can be deleted, which keeps the fixed entries and menu items
            // in place.
            if (preset == null || !preset.IsEditable)
                return;
            try
            {
                // The file goes first, so a file that cannot be deleted keeps its entry.
                if (preset.FilePath != null)
                    File.Delete(preset.FilePath);
                // The selection moves off before removal. With no menu items, a count of three
                // means the deleted entry is the only one between the fixed entries.
                if (this.Presets.CurrentItem == preset || _presetsCollection.Count == 3)
                    this.Presets.MoveCurrentToFirst();
                _presetsCollection.Remove(preset);
            }
            catch (System.Exception)
            {
            }
        }
        #endregion

        #region Commands
        public ICommand DeletePresetCommand { get; private set; }
        public ICommand AddPresetCommand { get; private set; }
        public ICommand CancelAddPresetCommand { get; private set; }

        #endregion
        /// <summary>
        /// The place after the last user preset: one past the number of editable entries.
        /// </summary>
        private int GetInsertIndex() 
        {
            // Example: [none, A, B, menu, add] has 5 entries, 3 of them non-editable. So 5 - 3 + 1
            // = 3, and the new preset goes after B and before the menu item.
            return _presetsCollection.Count - _presetsCollection.Where((IPreset p) => !p.IsEditable).Count() + 1; 
        }
        /// <summary>
        /// Handles AddPresetCommand, using the parameter's text as the name. A null parameter
        /// yields an unnamed, non-editable entry that DeletePreset will refuse. OnPresetAdded's
        /// result is ignored.
        /// </summary>
        private void AddPreset(object name)
        {
            var newPreset = new SimplePreset();
            if (name != null)
            {
                newPreset.Name = name.ToString();
                newPreset.IsEditable = true;
            }
            _presetsCollection.Insert(GetInsertIndex(), newPreset);
            if (OnPresetAdded != null)
                OnPresetAdded(newPreset);
            Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentToFirst()));
            IsWaitingForPresetName = false;
        }

        /// <summary>
        /// Reached from the add entry outside file mode. It tells the owner with a null preset,
        /// raises the waiting flag and sends the selection back to the first entry.
        /// </summary>
        private void StartAddPreset()
        {
            if (this.OnPresetAddStarted != null)
                this.OnPresetAddStarted(null);
            IsWaitingForPresetName = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentToFirst()));
        }

        public void AddMenuItem(string name)
        {
            var newPreset = new SimplePreset();
            if (name != null)
            {
                newPreset.Name = name;
                newPreset.IsEditable = false;
            }
            // Menu items go just before the add entry, after every user preset.
            _presetsCollection.Insert(_presetsCollection.Count - 1, newPreset);
            Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => Presets.MoveCurrentToFirst()));
        }

        public void LoadPresets()
        {
            if (PresetsFolder == null || PossibleExtensions == null)
                return;
            var directory = new DirectoryInfo(PresetsFolder);
            if (!directory.Exists)
                return;
            // FileInfo.Extension includes the dot and is lowercased here. So PossibleExtensions
            // entries need the form ".ext" in lowercase to match, which is also the form the
            // open-dialog filter uses.
            var files =
                directory.EnumerateFiles()
                .Where((FileInfo f) => PossibleExtensions.Contains(f.Extension.ToLower())).ToArray();
            foreach (var file in files)
                try
                {
                    // Each insert lands after the previous one, so files keep enumeration order.
                    // Names drop the extension, and a file that fails is skipped.
                    _presetsCollection.Insert(GetInsertIndex(), new SimplePreset()
                        {
                            Name = Path.GetFileNameWithoutExtension(file.Name), IsEditable = true, FilePath = file.FullName
                        });
                }
                catch (System.Exception)
                {
                }
        }
    }

    public class SimplePreset : IPreset
    {
        public System.Guid ID { get; set; }
        public string Name { get; set; }
        public bool IsEditable { get; set; }
        public bool IsVisibleOnDropDown { get; set; }
        public string FilePath { get; set; }

        public SimplePreset()
        {
            // Each instance gets a fresh GUID and shows on the drop-down; IsEditable starts false.
            ID = System.Guid.NewGuid();
            IsVisibleOnDropDown = true;
        }
    }
}
