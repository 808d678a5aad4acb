/*
 * Manages the local folder that holds shared files, under the persistent data path at
 * UserData/SharedFiles, and moves files between it and cloud storage through
 * FirebaseStorageService. Initialize must run first: it empties the folder and makes sure it
 * exists. Downloads and uploads are started without being awaited, and their exceptions only reach
 * the log through Except. Local file errors are caught and shown as error popups, while a picked
 * set of files is uploaded one by one behind the progress indicator.
 */
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.UI;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prirarix.Runtime.Utils.Extensions;
using SFB;
using UnityEngine;
using Zenject;
using File = System.IO.File;

namespace Prirarix.Runtime.FileSharing
{
    public class LocalFilesManageService : IDisposable
    {
        [Inject] private FirebaseStorageService _firebaseStorageService;
        [Inject]  private PopupPanel _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;

        private const string USER_DATA = "UserData";
        private const string SHARED_FILES = "SharedFiles";
        
        /// <summary>
        /// Each path is rebuilt on every read; a persistent path P gives P/UserData/SharedFiles,
        /// joined by Path.Combine with the platform separator.
        /// </summary>
        private string PersistentDataFolderPath                 => Application.persistentDataPath;
        private string UserDataFolderPath                       => Path.Combine(PersistentDataFolderPath, USER_DATA);
        private string SharedFilesFolderPath                    => Path.Combine(UserDataFolderPath, SHARED_FILES);
        
        /// <summary>
        /// Files left from an earlier session are deleted here, so the shared folder starts empty
        /// each time this runs.
        /// </summary>
        public void Initialize()
        {
            _progressIndicatorCanvas.Show(this);
            
            CheckAndFixSharedFilesLocalStorage();
            
            _progressIndicatorCanvas.Hide(this);
        }

        public void Dispose()
        {
        }

        public void DownloadAllFilesFromCloudStorage(string roomName)
        {
            // Returns before the download finishes; the caller cannot await it, and failures are
            // only logged.
            _firebaseStorageService.DownloadAllFilesFromCloudStorage(roomName, SharedFilesFolderPath).Except();
        }
        
        public void DownloadFileFromCloudStorageAsync(string cloudFilePath)
        {
            // Despite the Async suffix this returns void, so completion cannot be observed by the
            // caller.
            _firebaseStorageService.DownloadFileFromCloudStorage(cloudFilePath, SharedFilesFolderPath).Except();
        }

        public void DeleteFileFromLocalStorage(string fileName)
        {
            try 
            {
                // fileName is joined to the shared folder path; a file that does not exist is
                // silently ignored.
                string localFilePath = Path.Combine(SharedFilesFolderPath, fileName);

                if (File.Exists(localFilePath))
                {
                    File.Delete(localFilePath);
                }
            }
            catch (Exception ex)
            {
                _popupPanel.CreatePopup(PopupType.Error, $"{nameof(DeleteFileFromLocalStorage)} failed: {ex}");
            }
        }
        
        public void OpenFilesSelectPanelAndUploadFiles(string roomName)
        {
            // The callback receives the selected paths and starts the upload without waiting for
            // it.
            var action = new System.Action<string[]>(paths =>
            {
                TryUploadFiles(paths, roomName).Except();
            });
            
            // Opens a multi-select file dialog with no start folder or extension filter; the
            // chosen paths come back through the callback.
            StandaloneFileBrowser.OpenFilePanelAsync("Select files to upload", "", "", true, action);
        }
        
        public void OpenLocalSharedFilesFolder()
        {
            try
            {
                // Backslashes become forward slashes and the path is wrapped in double quotes so a
                // folder path with spaces stays one argument to the external open command; any
                // failure to start it becomes an error popup.
                var path = SharedFilesFolderPath.Replace(@"\", "/");
                path = @"""" + path + @"""";
                System.Diagnostics.Process.Start("open", path);
            }
            catch (Exception ex)
            {
                _popupPanel.CreatePopup(PopupType.Error, $"{nameof(OpenLocalSharedFilesFolder)} failed: {ex}");
            }
        }

        public void DeleteAllFilesFromLocalFolder()
        {
            try
            {
                // Deletes the folder's contents but keeps the folder itself: files first, then
                // each subfolder recursively. The first exception stops the loops and leaves the
                // remaining entries in place.
                if (Directory.Exists(SharedFilesFolderPath))
                {
                    string[] files = Directory.GetFiles(SharedFilesFolderPath);

                    foreach (string file in files)
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                    
                    string[] directories = Directory.GetDirectories(SharedFilesFolderPath);

                    foreach (string directory in directories)
                    {
                        if (Directory.Exists(directory))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _popupPanel.CreatePopup(PopupType.Error, $"{nameof(DeleteAllFilesFromLocalFolder)} failed: {ex}");
            }
        }
        
        private void CheckAndFixSharedFilesLocalStorage()
        {
            // Clearing runs before the folders are created; when the shared folder does not exist
            // yet it does nothing.
            DeleteAllFilesFromLocalFolder();

            if (!Directory.Exists(UserDataFolderPath))
            {
                Directory.CreateDirectory(UserDataFolderPath);
            }
            
            if (!Directory.Exists(SharedFilesFolderPath))
            {
                Directory.CreateDirectory(SharedFilesFolderPath);
            }
        }
        
        private async Task TryUploadFiles(string[] paths, string roomName)
        {
            // An empty selection, or one holding only blank paths, returns before the progress
            // indicator is shown.
            if (paths.Length == 0)
                return;
            if (paths.All(x => string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x)))
                return;
            
            _progressIndicatorCanvas.Show(this);
            await UploadFilesFromLocalToCloudAsync(roomName, paths);
            _progressIndicatorCanvas.Hide(this);
        }

        private async Task UploadFilesFromLocalToCloudAsync(string roomName, string[] paths)
        {
            string filesListString = string.Empty;
            
            // Uploads run one at a time. Paths that no longer exist and failed uploads are skipped
            // without notice and left out of the popup list.
            foreach (string localFilePath in paths)
            {
                if (File.Exists(localFilePath))
                {
                    if (!(await _firebaseStorageService.UploadFileToCloudStorage(roomName, localFilePath)).IsSuccess)
                        continue;
                    
                    if (!string.IsNullOrEmpty(filesListString))
                    {
                        filesListString += ", ";
                    }
                    
                    filesListString += localFilePath;
                }
            }
            
            // The info popup appears even when nothing was uploaded, then listing no files; after
            // two uploads it reads e.g. "Files uploaded: /x/a.txt, /x/b.txt", using the full local
            // paths.
            _popupPanel.CreatePopup(PopupType.Info, "Files uploaded: " + filesListString);
        }
    }
}
