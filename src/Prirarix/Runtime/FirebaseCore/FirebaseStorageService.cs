/*
 * Moves files between the local disk and Firebase Cloud Storage in two areas under the deployment
 * folder: a per-user folder keyed by the signed-in user's id, and a per-room shared folder. Each
 * transfer turns a thrown exception into a failed OperationResult carrying the exception message,
 * so callers check IsSuccess instead of catching. Initialize must run before any other call,
 * because Storage stays null until then and every method builds its references from it. Room
 * uploads also record the file in Firestore, and deleting a room removes that Firestore metadata
 * folder after the files.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Firebase.Storage;
using Prirarix.Runtime.Utils.Extensions;
using Newtonsoft.Json;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class FirebaseStorageService : IDisposable
    {
        /// <summary>
        /// Set only by Initialize; other services check it for null to tell whether storage is
        /// ready.
        /// </summary>
        public FirebaseStorage Storage { get; private set; }

        [Inject]
        private FirebaseAuthService _firebaseAuthService;
        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;
        
        private const string STORAGE_BUCKET_URL = "gs://your-project-id.appspot.com";

        /// <summary>
        /// Path segment for private files; the segment after it is the user id.
        /// </summary>
        private const string USER_FILES = "UserFiles";
        /// <summary>
        /// Path segment for room files; the segment after it is the room name.
        /// </summary>
        private const string SHARED_FILES = "SharedFiles";

        public void Initialize()
        {
            Storage = FirebaseStorage.DefaultInstance;
        }

        public void Dispose()
        {
        }

        public async Task<OperationResult> UploadFileForUser(string localFilePath)
        {
            string fileName = Path.GetFileName(localFilePath);
            StorageReference fileReference = Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(USER_FILES)
                .Child(_firebaseAuthService.User.UserId)
                .Child(fileName);
            
            try
            {
                await fileReference.PutFileAsync(localFilePath);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }            
        }
        
        /// <summary>
        /// Mirrors UploadFileForUser: cloudFileName is the name inside the user's folder, and the
        /// local copy gets the same name inside localFolderPath.
        /// </summary>
        public async Task<OperationResult> DownloadFileForUser(string cloudFileName, string localFolderPath)
        {
            StorageReference cloudFileReference = Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(USER_FILES)
                .Child(_firebaseAuthService.User.UserId)
                .Child(cloudFileName);
            
            string localFilePath = Path.Combine(localFolderPath, cloudFileReference.Name);

            try
            {
                await cloudFileReference.GetFileAsync(localFilePath);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }
        
        /// <summary>
        /// Reads the object into memory instead of to disk, decodes it with the given encoding and
        /// deserializes the text as JSON into T. The byte download fails when the object is larger
        /// than maxDownloadSizeBytes; that failure, like a decode or JSON error, returns IsSuccess
        /// false with default(T) as Output.
        /// </summary>
        public async Task<OperationResultWithOutput<T>> DownloadAndParseFileForUser<T>(string cloudFileName, long maxDownloadSizeBytes, Encoding encoding)
        {
            StorageReference cloudFileReference = Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(USER_FILES)
                .Child(_firebaseAuthService.User.UserId)
                .Child(cloudFileName);

            try
            {
                byte[] bytes = await cloudFileReference.GetBytesAsync(maxDownloadSizeBytes);
                string jsonString = encoding.GetString(bytes);
                T parsedObject = JsonConvert.DeserializeObject<T>(jsonString);
                return new OperationResultWithOutput<T>(true, parsedObject);
            }
            catch (Exception e)
            {
                return new OperationResultWithOutput<T>(false, e.Message, default);
            }
        }
        
        /// <summary>
        /// Uploads into the room folder and then returns the Firestore metadata save result. A
        /// failed metadata write therefore reports failure even though the file is already in
        /// storage. fileReference.Path is the bucket-relative path that the string overloads of
        /// download and delete later resolve with Storage.GetReference.
        /// </summary>
        public async Task<OperationResult> UploadFileToCloudStorage(string roomName, string localFilePath)
        {
            string fileName = Path.GetFileName(localFilePath);
            StorageReference fileReference = Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(SHARED_FILES)
                .Child(roomName)
                .Child(fileName);

            try
            {
                await fileReference.PutFileAsync(localFilePath);
                return await _firebaseFirestoreService.SaveCloudStorageFileMetadata(roomName, fileName, fileReference.Path);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }
        
        /// <summary>
        /// Downloads each listed file one at a time, in list order. A failure does not stop the
        /// loop, and the returned result is the last failure seen: with three files where the
        /// second and third fail, the message is the third file's. An empty room returns success.
        /// </summary>
        public async Task<OperationResult> DownloadAllFilesFromCloudStorage(string roomName, string localFolderPath)
        {
            System.Collections.Generic.List<StorageReference> cloudReferences = await Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(SHARED_FILES)
                .Child(roomName)
                .GetFileReferences();

            OperationResult result = new OperationResult(true);

            foreach (StorageReference reference in cloudReferences)
            {
                OperationResult downloadResult = await DownloadFileFromCloudStorage(reference, localFolderPath);
                if (!downloadResult.IsSuccess)
                {
                    result = new OperationResult(downloadResult.IsSuccess, downloadResult.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves a path relative to the default bucket, such as a cloudFilePath stored in
        /// Firestore metadata, and delegates to the reference overload.
        /// </summary>
        public async Task<OperationResult> DownloadFileFromCloudStorage(string cloudFilePath, string localFolderPath)
        {
            StorageReference fileReference = Storage.GetReference(cloudFilePath);
            return await DownloadFileFromCloudStorage(fileReference, localFolderPath);
        }

        /// <summary>
        /// The local target is localFolderPath joined with the reference's last path segment, so a
        /// reference ending in RoomA/notes.txt lands at &lt;localFolderPath&gt;/notes.txt.
        /// </summary>
        public async Task<OperationResult> DownloadFileFromCloudStorage(StorageReference fileReference, string localFolderPath)
        {
            string localFilePath = Path.Combine(localFolderPath, fileReference.Name);
            
            try
            {
                await fileReference.GetFileAsync(localFilePath);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }
        
        /// <summary>
        /// Deletes each listed file in turn, then deletes the room's Firestore metadata folder even
        /// if some file deletions failed. The result is success only if every step succeeded. A
        /// folder failure message replaces any file failure message because it is assigned last.
        /// </summary>
        public async Task<OperationResult> DeleteAllFilesFromCloudStorage(string roomName)
        {
            System.Collections.Generic.List<StorageReference> cloudReferences = await Storage.GetReferenceFromUrl(STORAGE_BUCKET_URL)
                .Child(FirebaseService.DEPLOYMENT_FOLDER)
                .Child(SHARED_FILES)
                .Child(roomName)
                .GetFileReferences();

            OperationResult result = new OperationResult(true);
            
            foreach (StorageReference reference in cloudReferences)
            {
                OperationResult deleteFileResult = await DeleteFileFromCloudStorage(roomName, reference);
                if (!deleteFileResult.IsSuccess)
                {
                    result = new OperationResult(false, deleteFileResult.Message);
                }
            }
            
            OperationResult deleteFolderResult = await _firebaseFirestoreService.DeleteMetadataRoomFolder(roomName);
            
            if (!deleteFolderResult.IsSuccess)
            {
                result = new OperationResult(false, deleteFolderResult.Message);
            }

            return result;
        }
        
        public async Task<OperationResult> DeleteFileFromCloudStorage(string roomName, string cloudFilePath)
        {
            StorageReference fileReference = Storage.GetReference(cloudFilePath);
            return await DeleteFileFromCloudStorage(roomName, fileReference);
        }
        
        public async Task<OperationResult> DeleteFileFromCloudStorage(string roomName, StorageReference fileReference)
        {
            try
            {
                await fileReference.DeleteAsync();
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }
    }
}
