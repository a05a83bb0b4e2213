/*
 * Caches downloaded material in two tiers. Textures and templates are held in memory, keyed by URL
 * or template id. Files go on disk only after SetDiskCacheFolderPath has set a folder; each one is
 * named by the lowercase MD5 hex of its URL and has a "<hash>.json" metadata sidecar. Hashes of
 * disk files read or written since the last ClearTransientCaches are listed as transient. Without
 * a folder, the disk methods report misses and ignore writes.
 */
using RalraDor.Metaverse.FakeUnity;
using System;
using System.Collections.Generic;
using System.IO;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PrefabFactoryCache
    {
        [Serializable]
        public class CachedFileMetaData
        {
            public string AbsoluteUrl;
            public string MD5Hash;
            public DateTime LastModifiedUTCDate;
        }

        /// <summary>
        /// Memo from input string to its hash. ClearTransientCaches leaves it intact.
        /// </summary>
        private Dictionary<string, string> _stringToMD5VolatileCache;
        private Dictionary<string, Texture2D> _transientTexturesCache;
        private Dictionary<string, Tuple<string, string>> _transientTemplatesCache;
        /// <summary>
        /// Holds hash strings, not URLs, so IsDiskFileConsideredTransient has to hash its argument
        /// before looking it up.
        /// </summary>
        private List<string> _diskFilesConsideredTransient;

        private string _diskCacheFolder = null;

        public PrefabFactoryCache()
        {
            _transientTexturesCache = new Dictionary<string, Texture2D>();
            _transientTemplatesCache = new Dictionary<string, Tuple<string, string>>();

            _stringToMD5VolatileCache = new Dictionary<string, string>();
            _diskFilesConsideredTransient = new List<string>();
        }

        public void SetDiskCacheFolderPath(string diskCacheFolder)
        {
            _diskCacheFolder = diskCacheFolder;
            if (!Directory.Exists(_diskCacheFolder))
                Directory.CreateDirectory(_diskCacheFolder);
        }

        public void ClearTransientCaches()
        {
            // Replaces the in-memory textures and templates and the transient list. Files on disk
            // stay where they are.
            _transientTemplatesCache = new Dictionary<string, Tuple<string, string>>();
            _transientTexturesCache = new Dictionary<string, Texture2D>();
            _diskFilesConsideredTransient = new List<string>();
        }

        /// <summary>
        /// BitConverter gives "A1-B2-…"; removing the dashes and lowercasing yields a 32-character
        /// name such as "a1b2…". Results are memoised per input string.
        /// </summary>
        string GetMD5FromString(string inputString)
        {
            if (_stringToMD5VolatileCache.ContainsKey(inputString))
                return _stringToMD5VolatileCache[inputString];

            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(inputString);
                byte[] hashArray = md5.ComputeHash(inputByteArray);

                string hashString = BitConverter.ToString(hashArray).Replace("-","").ToLower();

                _stringToMD5VolatileCache[inputString] = hashString;
                return hashString;
            }
        }

        public bool TryGetFileMetadataFromDiskCache(string absoluteUrl, out CachedFileMetaData metaData)
        {
            if (string.IsNullOrEmpty(_diskCacheFolder))
            {
                metaData = null;
                return false;
            }

            // Reading metadata does not mark the file as transient; only reading or writing the
            // content does.
            string fileName = GetMD5FromString(absoluteUrl) + ".json";
            string metaDataPath = Path.Combine(_diskCacheFolder, fileName);

            if (File.Exists(metaDataPath))
            {
                var jsonString = File.ReadAllText(metaDataPath);
                metaData = Newtonsoft.Json.JsonConvert.DeserializeObject<CachedFileMetaData>(jsonString);
                return true;
            }

            metaData = null;
            return false;
        }

        public bool TryGetFileFromDiskCache(string absoluteUrl, out byte[] fileBytes)
        {
            if (string.IsNullOrEmpty(_diskCacheFolder))
            {
                fileBytes = null;
                return false;
            }

            string MD5Hash = GetMD5FromString(absoluteUrl);
            string filePath = Path.Combine(_diskCacheFolder, MD5Hash);

            if (File.Exists(filePath))
            {
                fileBytes = File.ReadAllBytes(filePath);

                // The Contains check keeps each hash in the list at most once.
                if (!_diskFilesConsideredTransient.Contains(MD5Hash))
                    _diskFilesConsideredTransient.Add(MD5Hash);

                return true;
            }

            fileBytes = null;
            return false;
        }

        public void AddOrReplaceFileInDiskCache(string absoluteUrl, byte[] fileBytes, DateTime serverLastModified)
        {
            if (string.IsNullOrEmpty(_diskCacheFolder))
                return;

            CachedFileMetaData metaData = new CachedFileMetaData();

            metaData.AbsoluteUrl = absoluteUrl;
            metaData.MD5Hash = GetMD5FromString(absoluteUrl);
            metaData.LastModifiedUTCDate = serverLastModified;
            
            // Save MetaData
            string metaDataPath = Path.Combine(_diskCacheFolder, metaData.MD5Hash + ".json");
            // Both the metadata and the content file are deleted before being rewritten, and the
            // new hash is listed as transient.
            if (File.Exists(metaDataPath))
                File.Delete(metaDataPath);
            File.WriteAllText(metaDataPath, Newtonsoft.Json.JsonConvert.SerializeObject(metaData));

            // Save content
            string filePath = Path.Combine(_diskCacheFolder, metaData.MD5Hash);
            if (File.Exists(filePath))
                File.Delete(filePath);

            File.WriteAllBytes(filePath, fileBytes);

            // New downloads are classified as transient by default
            if (!_diskFilesConsideredTransient.Contains(metaData.MD5Hash))
                _diskFilesConsideredTransient.Add(metaData.MD5Hash);
        }

        /// <summary>
        /// Works without a disk folder and simply reports false when nothing has been listed.
        /// </summary>
        public bool IsDiskFileConsideredTransient(string absolutePath)
        {
            string md5 =  GetMD5FromString(absolutePath);
            return _diskFilesConsideredTransient.Contains(md5);
        }

        public bool TryGetTransientTexture2D(string absoluteUrl, out Texture2D texture2D)
        {
            if (_transientTexturesCache.ContainsKey(absoluteUrl))
            {
                texture2D = _transientTexturesCache[absoluteUrl];
                return true;
            }
            texture2D = null;
            return false;
        }

        public void AddTransientTexture2D(string absoluteUrl, Texture2D texture)
        {
            // Adding under an existing URL replaces the earlier texture.
            _transientTexturesCache[absoluteUrl] = texture;
        }

        public bool TryGetTransientTemplate(string templateId, out string template, out string sourceFileUrl)
        {
            if (_transientTemplatesCache.ContainsKey(templateId))
            {
                template = _transientTemplatesCache[templateId].Item1;
                sourceFileUrl = _transientTemplatesCache[templateId].Item2;
                return true;
            }
            template = null;
            sourceFileUrl = null;
            return false;
        }

        public void AddTransientTemplate(string templateId, string template, string sourceFileUrl)
        {
            _transientTemplatesCache[templateId] = new Tuple<string, string>(template, sourceFileUrl);
        }
    }
}
