using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Firestore;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class FirebaseFirestoreService : IDisposable
    {
        [Inject]
        private FirebaseAuthService _firebaseAuthService;

        public FirebaseFirestore Firestore { get; private set; }

        public const string USER_FILES = "UserFiles";
        public const string USERS = "Users";

        public const string SHARED_FILES = "SharedFiles";
        public const string ROOM_METADATA = "RoomMetadata";
        public const string FILE_METADATA = "FileMetadata";

        public void Initialize()
        {
            Firestore = FirebaseFirestore.DefaultInstance;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Merges the given fields into the user's document: listed fields are overwritten, other
        /// fields stay, and the document is created if absent. The path is built before the try, so
        /// only failures of the write itself become a failed result.
        /// </summary>
        public async Task<OperationResult> UploadUserData(Dictionary<string, object> data)
        {
            var userDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER).Document(USER_FILES).Collection(USERS).Document(_firebaseAuthService.User.UserId);

            try
            {
                await userDocumentReference.SetAsync(data, SetOptions.MergeAll);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }

        /// <summary>
        /// Single-field form of the merge; for example, ("agoraStreamerUserId", 0) sets only that
        /// field to 0 and leaves the rest of the document untouched.
        /// </summary>
        public async Task<OperationResult> UploadUserData<T>(string fieldName, T value)
        {
            var userDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER).Document(USER_FILES).Collection(USERS).Document(_firebaseAuthService.User.UserId);

            Dictionary<string, object> dataToUpdate = new Dictionary<string, object>
            {
                { fieldName, value }
            };

            try
            {
                await userDocumentReference.SetAsync(dataToUpdate, SetOptions.MergeAll);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }

        /// <summary>
        /// Source.Default reads from the server and falls back to the local cache when offline. A
        /// missing document, a missing field and a value that does not convert to T all give the
        /// same failure with default(T).
        /// </summary>
        public async Task<OperationResultWithOutput<T>> DownloadUserData<T>(string fieldName)
        {
            var userDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER).Document(USER_FILES).Collection(USERS).Document(_firebaseAuthService.User.UserId);
        
            try
            {
                DocumentSnapshot snapshot = await userDocumentReference.GetSnapshotAsync(Source.Default);
                if (snapshot.Exists && snapshot.ContainsField(fieldName))
                {
                    if (snapshot.TryGetValue(fieldName, out T value))
                    {
                        return new OperationResultWithOutput<T>(true, value);
                    }
                }
    
                return new OperationResultWithOutput<T>(false, $"Field '{fieldName}' does not exist.", default(T));
            }
            catch (Exception e)
            {
                return new OperationResultWithOutput<T>(false, e.Message, default(T));
            }
        }

        /// <summary>
        /// The document id is the file name, and SetAsync without options replaces the whole
        /// document, so saving the same name again overwrites its path and timestamp. The timestamp
        /// comes from the device clock.
        /// </summary>
        public async Task<OperationResult> SaveCloudStorageFileMetadata(string roomName, string fileName, string cloudFilePath)
        {
            var metadataDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER)
            .Document(SHARED_FILES)
            .Collection(ROOM_METADATA)
            .Document(roomName)
            .Collection(FILE_METADATA)
            .Document(fileName);

            var metadata = new Dictionary<string, object>
            {
                { "fileName", fileName },
                { "cloudFilePath", cloudFilePath },
                { "timestamp", Timestamp.GetCurrentTimestamp() }
            };

            try
            {
                await metadataDocumentReference.SetAsync(metadata);
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }

        /// <summary>
        /// Removes one file's metadata document; the room document above it is left in place.
        /// </summary>
        public async Task<OperationResult> DeleteCloudStorageFileMetadata(string roomName, string fileName)
        {
            var metadataDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER)
            .Document(SHARED_FILES)
            .Collection(ROOM_METADATA)
            .Document(roomName)
            .Collection(FILE_METADATA)
            .Document(fileName);

            try
            {
                await metadataDocumentReference.DeleteAsync();
                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }

        /// <summary>
        /// Firestore does not delete subcollections with their parent, so each file document is
        /// deleted first, in parallel, and the room document last. If any delete fails, WhenAll
        /// throws, the room document is kept, and deletions that already finished stay done.
        /// </summary>
        public async Task<OperationResult> DeleteMetadataRoomFolder(string roomName)
        {
            var roomDocumentReference = Firestore.Collection(FirebaseService.DEPLOYMENT_FOLDER)
            .Document(SHARED_FILES)
            .Collection(ROOM_METADATA)
            .Document(roomName);

            try
            {
                var querySnapshot = await roomDocumentReference.Collection(FILE_METADATA).GetSnapshotAsync();
                var tasks = new List<Task>();

                foreach (var document in querySnapshot.Documents)
                {
                    tasks.Add(document.Reference.DeleteAsync());
                }
                await Task.WhenAll(tasks);
                await roomDocumentReference.DeleteAsync();

                return new OperationResult(true);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }
    }
}
