/*
 * Lists the files in a Firebase Storage folder by calling the storage REST list endpoint directly
 * with the signed-in user's ID token, then turns each returned object name back into a
 * StorageReference. The reference's path becomes a prefix query, the request is polled until done,
 * and the JSON reply is parsed into references. A missing user or a failed request is logged and
 * yields an empty list.
 */
using Firebase.Auth;
using Firebase.Storage;
using Prirarix.Runtime.FirebaseCore;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prirarix.Runtime.Utils.Extensions;
using UnityEngine;
using UnityEngine.Networking;

namespace Prirarix.Runtime.Utils.Extensions
{
    public static class FirebaseStorageExtensions
    {
        /// <summary>
        /// The base URL can be overridden through the PRIRARIX_STORAGE_URL environment variable;
        /// the bucket name and the prefix query are appended to it.
        /// </summary>
        private static readonly string FIREBASE_URL = System.Environment.GetEnvironmentVariable("PRIRARIX_STORAGE_URL") ?? "https://firebasestorage.googleapis.com/v0/b/";
        private const string PREFIX_STRING = "/o?prefix=";

        public static async Task<List<StorageReference>> GetFileReferences(this StorageReference storageReference)
        {
            string storageBucket = storageReference.Bucket;
            string prefix = CreatePrefixFromFolderPath(storageReference);

            FirebaseUser user = FirebaseAuthService.Auth.CurrentUser;
            if (user == null)
            {
                Debug.LogError("User is not authenticated.");
                return new List<StorageReference>();
            }

            // TokenAsync(true) forces a token refresh, so the Bearer header carries a current
            // token.
            string token = await user.TokenAsync(true);
            // The prefix is escaped as one query value, so "rooms/abc/" is sent as rooms%2Fabc%2F.
            string url = $"{FIREBASE_URL}{storageBucket}{PREFIX_STRING}{System.Uri.EscapeDataString(prefix)}";

            using (UnityWebRequest www =  UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("Authorization", $"Bearer {token}");
                www.timeout = 10;

                var operation = www.SendWebRequest();

                // Yields on each pass until the request finishes or hits the 10-second timeout,
                // rather than blocking the thread.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Failed to list files: " + www.error);
                    return new List<StorageReference>();
                }

                string response = www.downloadHandler.text;
                
                Debug.Log($"ParseFileReferences response: {response}");
                
                return ParseFileReferences(response, storageReference.Storage);
            }
        }
        
        private static string CreatePrefixFromFolderPath(StorageReference storageReference)
        {
            // Removes one leading slash and ensures a trailing one, e.g. "/rooms/abc" becomes
            // "rooms/abc/"; the trailing slash keeps entries under "rooms/abcd" out of the
            // listing.
            string prefix = storageReference.Path;
            
            if (prefix.StartsWith("/"))
            {
                prefix = prefix.Substring(1);
            }
            if (!prefix.EndsWith("/"))
            {
                prefix += "/";
            }

            return prefix;
        }

        private static List<StorageReference> ParseFileReferences(string jsonResponse, FirebaseStorage storage)
        {
            var fileList = JsonConvert.DeserializeObject<StorageFileList>(jsonResponse);
            var references = new List<StorageReference>();

            // Only items, the objects directly under the prefix, become references; entries in
            // prefixes, the subfolders, are ignored.
            foreach (var item in fileList.items)
            {
                var fileRef = storage.GetReference(item.name);
                references.Add(fileRef);
            }

            return references;
        }

        /// <summary>
        /// Field names match the JSON keys of the list response, which Newtonsoft maps by name.
        /// </summary>
        private class StorageFileList
        {
            public StorageFile[] prefixes;
            public StorageFile[] items;
        }

        private class StorageFile
        {
            public string name;
            public string bucket;
        }
    }
}
