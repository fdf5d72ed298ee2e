/*
 * Lists the entries of an application Content folder under roaming application data and lets the
 * user copy them to Downloads or delete them. Files holds the listing, which FetchFiles re-reads
 * when the control becomes visible and after deletions. SelectedFiles holds the entries an action
 * applies to: one item from OpenFileMenu, all items from OpenFilesMenu, or checkbox toggles in
 * selection mode. Commands mostly flip boolean dependency properties that the XAML uses for menus,
 * warnings, loading and result states. Copying and deleting run one entry at a time on pool
 * threads and report back through await.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using Prism.Commands;
using Syroot.Windows.IO;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using dalviNo.Helper;
using dalviNo.Models;
using dalviNo.Properties;
using Path = System.IO.Path;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for FileDirectorySectionUC.xaml
    /// </summary>
    public partial class FileDirectorySectionUC
    {
        public IEnumerable<FileObject> Files
        {
            get => (IEnumerable<FileObject>)GetValue(FilesProperty);
            set => SetValue(FilesProperty, value);
        }
        /// <summary>
        /// Several places replace Files with a new collection instead of editing it in place,
        /// because a dependency property only reports a change when it receives a different value.
        /// </summary>
        public static readonly DependencyProperty FilesProperty =
           DependencyProperty.Register("Files", typeof(IEnumerable<FileObject>), typeof(FileDirectorySectionUC));

        public ObservableCollection<FileObject> SelectedFiles
        {
            get => (ObservableCollection<FileObject>)GetValue(SelectedFilesProperty);
            set => SetValue(SelectedFilesProperty, value);
        }
        /// <summary>
        /// SelectedFiles is null outside menus and selection mode; Close and leaving selection mode
        /// both set it back to null.
        /// </summary>
        public static readonly DependencyProperty SelectedFilesProperty =
           DependencyProperty.Register("SelectedFiles", typeof(IEnumerable<FileObject>), typeof(FileDirectorySectionUC));

        /// <summary>
        /// Taken from AppContentPath when the instance is created. The static field is already
        /// initialized by then, so every listing and reload reads this folder.
        /// </summary>
        private readonly string CurrentPath = AppContentPath;

        /// <summary>
        /// Read-only registration: outside code can read SectionHeader through
        /// SectionHeaderProperty, while writes need the key. The constructor fills it from
        /// resources.
        /// </summary>
        public static readonly DependencyPropertyKey SectionHeaderPropertyKey = DependencyProperty.RegisterReadOnly("SectionHeader", typeof(string), typeof(FileDirectorySectionUC), new PropertyMetadata(null));
        public static readonly DependencyProperty SectionHeaderProperty = SectionHeaderPropertyKey.DependencyProperty;
        public string SectionHeader
        {
            get => (string)GetValue(SectionHeaderProperty);
            set => SetValue(SectionHeaderPropertyKey, value);
        }

        public static readonly DependencyProperty IsFileMenuActiveProperty =
            DependencyProperty.Register("IsFileMenuActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsFileMenuActive
        {
            get => (bool)GetValue(IsFileMenuActiveProperty);
            set => SetValue(IsFileMenuActiveProperty, value);
        }

        /// <summary>
        /// Set to true whenever a menu or warning opens, and set to false only in Close; callers
        /// can read it, but only this class can change it.
        /// </summary>
        public static readonly DependencyPropertyKey ShouldDisableMenuPropertyKey = DependencyProperty.RegisterReadOnly("ShouldDisableMenu", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public static readonly DependencyProperty ShouldDisableMenuProperty = ShouldDisableMenuPropertyKey.DependencyProperty;
        public bool ShouldDisableMenu
        {
            get => (bool)GetValue(ShouldDisableMenuProperty);
            private set => SetValue(ShouldDisableMenuPropertyKey, value);
        }

        public static readonly DependencyProperty IsDeleteFileWarningActiveProperty =
            DependencyProperty.Register("IsDeleteFileWarningActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsDeleteFileWarningActive
        {
            get => (bool)GetValue(IsDeleteFileWarningActiveProperty);
            set => SetValue(IsDeleteFileWarningActiveProperty, value);
        }

        public static readonly DependencyProperty IsDownloadFileActiveProperty =
            DependencyProperty.Register("IsDownloadFileActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsDownloadFileActive
        {
            get => (bool)GetValue(IsDownloadFileActiveProperty);
            set => SetValue(IsDownloadFileActiveProperty, value);
        }

        public static readonly DependencyProperty IsDownloadErrorActiveProperty =
            DependencyProperty.Register("IsDownloadErrorActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsDownloadErrorActive
        {
            get => (bool)GetValue(IsDownloadErrorActiveProperty);
            set => SetValue(IsDownloadErrorActiveProperty, value);
        }

        public static readonly DependencyProperty IsDownloadSuccessfulActiveProperty =
            DependencyProperty.Register("IsDownloadSuccessfulActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsDownloadSuccessfulActive
        {
            get => (bool)GetValue(IsDownloadSuccessfulActiveProperty);
            set => SetValue(IsDownloadSuccessfulActiveProperty, value);
        }

        public ICommand OpenFileMenuCommand { get; private set; }
        public ICommand DownloadFilesCommand { get; private set; }
        public ICommand ShowDeleteFilesWarningCommand { get; private set; }
        public ICommand DeleteFilesCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand CloseDeleteFilesWarningCommand { get; private set; }
        public ICommand CloseDownloadSuccessfulCommand { get; private set; }
        public ICommand CloseDownloadErrorCommand { get; private set; }
        public ICommand ToggleSelectionModeCommand { get; private set; }
        public ICommand OpenFilesMenuCommand { get; private set; }
        public ICommand ToggleCheckedCommand { get; private set; }

        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public static readonly DependencyProperty IsSelectionModeActiveProperty =
            DependencyProperty.Register("IsSelectionModeActive", typeof(bool), typeof(FileDirectorySectionUC), new PropertyMetadata(false));
        public bool IsSelectionModeActive
        {
            get => (bool)GetValue(IsSelectionModeActiveProperty);
            set => SetValue(IsSelectionModeActiveProperty, value);
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Combines the roaming application data folder with three fixed folder names;
        /// CreateAppContentFolder makes sure the whole chain exists.
        /// </summary>
        internal static readonly string AppContentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorviRio GmbH", "vSolution App", "Content");

        public FileDirectorySectionUC()
        {
            // OpenFileMenuCommand and ToggleCheckedCommand are typed commands, so their bound
            // parameter must be a FileObject or a FileUC.CheckedFileObject respectively.
            OpenFileMenuCommand = new DelegateCommand<FileObject>(OpenFileMenu);
            DownloadFilesCommand = new DelegateCommand(DownloadFiles);
            ShowDeleteFilesWarningCommand = new DelegateCommand(ShowDeleteFilesWarning);
            DeleteFilesCommand = new DelegateCommand(DeleteFiles);
            CloseCommand = new DelegateCommand(Close);
            CloseDeleteFilesWarningCommand = new DelegateCommand(CloseDeleteFilesWarning);
            CloseDownloadErrorCommand = new DelegateCommand(CloseDownloadError);
            CloseDownloadSuccessfulCommand = new DelegateCommand(CloseDownloadSuccessful);
            ToggleSelectionModeCommand = new DelegateCommand(ToggleSelectionMode);
            OpenFilesMenuCommand = new DelegateCommand(OpenFilesMenu);
            ToggleCheckedCommand = new DelegateCommand<FileUC.CheckedFileObject>(ToggleChecked);

            SectionHeader = Properties.Resources.files_section_headline;

            // Runs before InitializeComponent and before any listing, because
            // Directory.GetDirectories in FetchFiles throws when the folder is missing.
            CreateAppContentFolder();

            InitializeComponent();
        }

        /// <summary>
        /// Single-entry path: the menu then acts on just the clicked file or directory.
        /// </summary>
        private void OpenFileMenu(FileObject fileObject)
        {
            IsFileMenuActive = true;
            ShouldDisableMenu = true;
            SelectedFiles = new ObservableCollection<FileObject> { fileObject };
        }

        /// <summary>
        /// Copies the selected entries to the Downloads folder one after another and stops at the
        /// first failure. The success flag is only set when every entry was copied.
        /// </summary>
        private async void DownloadFiles()
        {
            ShouldDisableMenu = true;
            IsFileMenuActive = true;
            IsLoading = true;
            var succeeded = true;

            // Each copy is awaited before the next one starts, so copies run one at a time off the
            // UI thread; after a failure the remaining entries are not tried.
            foreach (var fileObject in SelectedFiles)
            {
                if(!await CopyFile(fileObject))
                {
                    succeeded = false;
                    IsDownloadErrorActive = true;
                    break;
                }
            }
            
            // The code after await resumes on the UI thread's synchronization context, so these
            // dependency properties can be set directly here.
            IsDownloadFileActive = false;
            IsLoading = false;
            IsSelectionModeActive = false;
            IsDownloadSuccessfulActive = succeeded;

            // Assigns a copy holding the same entries so that Files gets a new reference and
            // bindings on it see a change.
            Files = new ObservableCollection<FileObject>(Files);
        }

        private void ShowDeleteFilesWarning()
        {
            ShouldDisableMenu = true;
            IsFileMenuActive = true;
            IsDeleteFileWarningActive = true;
        }

        /// <summary>
        /// As in DownloadFiles, deletions run one at a time and stop at the first failure, which
        /// raises the same IsDownloadErrorActive flag. The listing is reloaded either way, so
        /// entries already deleted disappear.
        /// </summary>
        private async void DeleteFiles()
        {
            IsFileMenuActive = true;
            IsLoading = true;

            foreach (var fileObject in SelectedFiles)
            {
                if(!await DeleteFileObject(fileObject))
                {
                    IsDownloadErrorActive = true;
                    break;
                }
            }

            // ContinueWith runs on a pool thread, so the reload is marshalled through
            // Dispatcher.Invoke, because Files belongs to the UI thread and setting it from
            // another thread throws. The 100 ms wait comes before CurrentPath is re-read.
            await Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => Files = FetchFiles(CurrentPath)));

            // Close comes after the loop because it sets SelectedFiles to null, and the loop
            // enumerates that collection.
            Close();
            IsDeleteFileWarningActive = false;
            IsLoading = false;
            IsSelectionModeActive = false;
        }

        /// <summary>
        /// Shared reset for the menu: it hides the menu, re-enables it and drops the selection, but
        /// leaves the warning, loading and result flags unchanged.
        /// </summary>
        private void Close()
        {
            IsFileMenuActive = false;
            ShouldDisableMenu = false;
            SelectedFiles = null;
        }

        /// <summary>
        /// In selection mode, cancelling hides the menu as well; otherwise IsFileMenuActive stays
        /// true and the file menu remains. SelectedFiles and ShouldDisableMenu are left as they are
        /// in both cases.
        /// </summary>
        private void CloseDeleteFilesWarning()
        {
            if (IsSelectionModeActive)
            {
                IsFileMenuActive = false;
            }
            else
            {
                IsFileMenuActive = true;
            }

            IsDeleteFileWarningActive = false;
        }

        private void CloseDownloadError()
        {
            IsDownloadErrorActive = false;
        }

        /// <summary>
        /// Dismissing the success message also ends the whole menu interaction through Close,
        /// whereas dismissing the error only hides the error.
        /// </summary>
        private void CloseDownloadSuccessful()
        {
            IsDownloadSuccessfulActive = false;
            Close();
        }

        /// <summary>
        /// Entering selection mode starts an empty selection that ToggleChecked fills. Leaving it
        /// drops the selection and gives Files a new collection so bindings on it see a change.
        /// </summary>
        private void ToggleSelectionMode()
        {
            IsSelectionModeActive = !IsSelectionModeActive;

            if (IsSelectionModeActive)
            {
                SelectedFiles = new ObservableCollection<FileObject>();
            }
            else
            {
                SelectedFiles = null;
                Files = new ObservableCollection<FileObject>(Files);
            }
        }

        private void OpenFilesMenu()
        {
            IsFileMenuActive = true;
            ShouldDisableMenu = true;

            SelectedFiles = new ObservableCollection<FileObject>(Files);
        }

        /// <summary>
        /// IsChecked is compared with true, so both false and null remove the entry, and removing
        /// an entry that is not in the collection does nothing. Example: checking two files and
        /// then unchecking one leaves SelectedFiles with one item.
        /// </summary>
        private void ToggleChecked(FileUC.CheckedFileObject checkedFileObject)
        {
            if (checkedFileObject.IsChecked == true)
            {
                SelectedFiles.Add(checkedFileObject.FileObject);
            }
            else
            {
                SelectedFiles.Remove(checkedFileObject.FileObject);
            }

            //this is needed to trigger the property change
            SelectedFiles = new ObservableCollection<FileObject>(SelectedFiles);
        }

        /// <summary>
        /// Lists only the top level of path, directories first and then files, each wrapped in a
        /// FileObject; directories get a null extension and a size of 0.
        /// </summary>
        private IEnumerable<FileObject> FetchFiles(string path)
        {
            var dirs = Directory.GetDirectories(path);
            var files = Directory.GetFiles(path);

            ObservableCollection<FileObject> fileObjectList = new ObservableCollection<FileObject>();

            foreach (string dir in dirs)
            {
                var dirInfo = new DirectoryInfo(dir);

                var fileObject = new FileObject(dir, true, dirInfo.Name, null, 0);
                
                fileObjectList.Add(fileObject);
            }

            foreach (string file in files)
            {
                var fileInfo = new FileInfo(file);
                var extension = fileInfo.Extension;
                if (!string.IsNullOrEmpty(extension))
                {
                    // Drops the leading dot and upper-cases the rest: report.pdf gives PDF and
                    // archive.tar.gz gives GZ. A file without an extension keeps the empty string.
                    extension = extension.Substring(1).ToUpper();
                }

                var fileObject = new FileObject(file, false, fileInfo.Name, extension, fileInfo.Length);

                fileObjectList.Add(fileObject);
            }

            return fileObjectList;
        }

        private void CreateAppContentFolder()
        {
            if (!Directory.Exists(AppContentPath))
            {
                // CreateDirectory also creates any missing parent folders. The returned info is
                // then checked, and a missing folder is only logged, not thrown.
                var directoryInfo = Directory.CreateDirectory(AppContentPath);

                // If not successfull, log error
                if (!directoryInfo.Exists)
                {
                    Logger.Error("FileDirectorySectionUC.CreateAppContentFolder: Could not create app content folder");
                }
            }
        }

        private async Task<bool> DeleteFileObject(FileObject fileObject)
        {
            var locFunctionName = "FileDirectorySectionUC.DeleteFileObject";
            // StartNew runs the deletion on a pool thread. Any exception becomes false instead of
            // propagating, and the log line is written before each attempt.
            return await Task<bool>.Factory.StartNew(() =>
            {
                if (fileObject.IsDirectory)
                {
                    Logger.Info(locFunctionName + ": Deleting directory " + fileObject.Path);

                    try
                    {
                        // The true argument deletes the directory's contents recursively; without
                        // it, a non-empty directory could not be deleted.
                        Directory.Delete(fileObject.Path, true);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else
                {
                    Logger.Info(locFunctionName + ": Deleting file " + fileObject.Path);

                    try
                    {
                        File.Delete(fileObject.Path);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return true;
            });
        }

        private async Task<bool> CopyFile(FileObject fileObject)
        {
            // The Downloads folder is resolved on the calling thread before the copy task starts.
            var downloadFolder = new KnownFolder(KnownFolderType.Downloads).Path;

            return await Task<bool>.Factory.StartNew(() =>
            {
                try
                {
                    if (fileObject.IsDirectory)
                    {
                        string sourcePath = fileObject.Path;
                        // The target is Downloads plus the source folder's own name, so copying
                        // Content\Docs yields Downloads\Docs.
                        string targetPath = Path.Combine(downloadFolder, Path.GetFileName(sourcePath)); 

                        //Check if the target directory exists, if not, create it. 
                        if (Directory.Exists(targetPath) == false) 
                        { 
                            Directory.CreateDirectory(targetPath); 
                        }

                        //Copy all the directories
                        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                        {
                            // Substring(sourcePath.Length + 1) strips the source prefix and its
                            // separator: for source Content\Docs and subfolder Content\Docs\a\b,
                            // the relative part a\b is recreated under the target.
                            Directory.CreateDirectory(Path.Combine(targetPath, dirPath.Substring(sourcePath.Length + 1))); 
                        }

                        //Copy all the files & Replaces any files with the same name 
                        foreach (string sourceFilePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
                        {
                            // Folders are created first so that every file's parent exists.
                            // Content\Docs\a\b\x.txt lands at Downloads\Docs\a\b\x.txt,
                            // overwriting any file of the same name.
                            File.Copy(sourceFilePath, Path.Combine(targetPath, sourceFilePath.Substring(sourcePath.Length + 1)), true);
                        }
                    }
                    else
                    {
                        string filename = Path.GetFileName(fileObject.Path);
                        string targetPath = Path.Combine(downloadFolder, filename);
                        File.Copy(fileObject.Path, targetPath, true);
                    }
                }
                catch (Exception)
                {
                    // Any exception in either branch returns false; files already copied before
                    // the failure stay in the target.
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Forwards the wheel event, together with this control's MouseWheelEvent, to EventHelper
        /// in the same way DeviceSection does.
        /// </summary>
        private void PreviewMouseWheelDelegation(object sender, MouseWheelEventArgs e)
        {
            EventHelper.PreviewMouseWheelDelegation(sender, e, MouseWheelEvent);
        }

        /// <summary>
        /// Only becoming visible triggers work; hiding the control changes nothing. Each time the
        /// control is shown, the listing is re-read from CurrentPath, so changes made to the folder
        /// in the meantime appear.
        /// </summary>
        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //this needs to be done because the user could go offline while in selection mode, when coming back online selectionmode is off but the boolean is still true so it would be in selectionmode but the buttons arent showing
            if (IsVisible)
            {
                IsSelectionModeActive = false;

                Files = FetchFiles(CurrentPath);
            }
        }
    }
}
