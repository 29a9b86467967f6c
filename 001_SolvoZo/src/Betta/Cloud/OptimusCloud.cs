using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvoZo.Betta.Cloud
{
    /// <summary>
    /// The calls the program makes to the cloud: the account (sign-in, registration, password
    /// reset), instrument links, licences and share links go to the cloud server as JSON over
    /// HTTP; files go to the account's storage container, their details kept as metadata.
    /// The server is the one ServerAddress names: the "OptimusCloudServer" application setting,
    /// or this program's cloud address when that is not set.
    /// </summary>
    public static class OptimusCloud
    {
        public enum FileType
        {
            Manual,
            Temp,
            StoredAsTemp,
            OnlyStoredPermanently,
            DownloadExpires,
            AuditStore,
            Settings
        }

        public enum FileReason
        {
            User,
            Manual,
            LocalFavourite,
            GroupFavourite,
            Temporary,
            Copy,
            Move,
            NowToCurrentBackup
        }

        public enum TwoFactorState
        {
            False,
            True,
            InvalidTwoFactorCode
        }

        /// <summary>One measurement offered through a share link.</summary>
        public class ShareInfo
        {
            public string Name { get; set; }
            public DateTime Time { get; set; }
            public Guid UniqueId { get; set; }
            public FileType Type { get; set; }
        }

        private const string SERVER_SETTING = "OptimusCloudServer";
        private const string DEFAULT_SERVER = "https://cloud.example/api/";
        private const int LOCK_SECONDS = 60;

        private static string serverAddress;

        /// <summary>The cloud server's base address; ends with '/'.</summary>
        public static string ServerAddress
        {
            get
            {
                if (serverAddress == null)
                {
                    ServerAddress = ConfigurationManager.AppSettings[SERVER_SETTING] ?? DEFAULT_SERVER;
                }
                return serverAddress;
            }
            set { serverAddress = value == null || value.EndsWith("/") ? value : value + "/"; }
        }

        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        internal static Uri Address(string path)
        {
            return new Uri(new Uri(ServerAddress), path);
        }

        /// <summary>Sends one request, with the account's token when there is an account.</summary>
        internal static async Task<HttpResponseMessage> Send(OptimusCloudAccount account, HttpMethod method, string path, object body)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = Timeout;
                HttpRequestMessage request = new HttpRequestMessage(method, Address(path));
                if (account != null && account.Token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue(account.Token.TokenType ?? "Bearer", account.Token.AccessToken);
                }
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                return response;
            }
        }

        private static T Wait<T>(Func<Task<T>> call)
        {
            return Task.Run(call).GetAwaiter().GetResult();
        }

        private static async Task<bool> Succeeds(OptimusCloudAccount account, HttpMethod method, string path, object body)
        {
            try
            {
                return (await Send(account, method, path, body).ConfigureAwait(false)).IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

        #region Account

        /// <summary>
        /// Signs in with email and password; code is the two-factor code, or "-1" when none was
        /// asked for. Null, with twoFactorState telling whether a code is needed, when the
        /// server gives no token.
        /// </summary>
        public static OptimusCloudAccount Login(string email, string password, out TwoFactorState twoFactorState, string code)
        {
            JObject reply = Wait(() => PostForJson("account/login", new { email, password, code }));
            twoFactorState = TwoFactorState.False;
            TwoFactorState state;
            if (reply != null && Enum.TryParse((string)reply["twoFactor"], out state))
            {
                twoFactorState = state;
            }
            return Wait(() => AccountFromReply(reply));
        }

        /// <summary>
        /// Opens a new account. A refused password throws with the server's reason ("BANNED",
        /// "PWNED"); other failures give null.
        /// </summary>
        public static OptimusCloudAccount Register(string email, string name, string password)
        {
            JObject reply = Wait(() => PostForJson("account/register", new { email, name, password }));
            string error = reply == null ? null : (string)reply["error"];
            if (!string.IsNullOrEmpty(error))
            {
                throw new InvalidOperationException(error);
            }
            return Wait(() => AccountFromReply(reply));
        }

        /// <summary>Asks the server to mail a password reset to the address.</summary>
        public static bool ResetPassword(string email)
        {
            return Wait(() => Succeeds(null, HttpMethod.Post, "account/resetpassword", new { email }));
        }

        private static async Task<JObject> PostForJson(string path, object body)
        {
            try
            {
                HttpResponseMessage response = await Send(null, HttpMethod.Post, path, body).ConfigureAwait(false);
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return text.TrimStart().StartsWith("{") ? JObject.Parse(text) : null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static async Task<OptimusCloudAccount> AccountFromReply(JObject reply)
        {
            JToken token = reply == null ? null : reply["token"];
            if (token == null || token.Type != JTokenType.Object)
            {
                return null;
            }
            OptimusCloudAccount.OAuthToken oauth = token.ToObject<OptimusCloudAccount.OAuthToken>();
            oauth.Expires = DateTime.UtcNow.AddSeconds((double?)token["expires_in"] ?? 3600);
            OptimusCloudAccount account = new OptimusCloudAccount() { Token = oauth };
            return await account.Check().ConfigureAwait(false) ? account : null;
        }

        #endregion

        #region Instruments and licences

        /// <summary>The serial numbers linked to the account; null when they cannot be read.</summary>
        public static async Task<IList<string>> GetLinkedInstruments(OptimusCloudAccount account)
        {
            try
            {
                HttpResponseMessage response = await Send(account, HttpMethod.Get, "instruments", null).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<List<string>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Links an instrument to the account; iAuth proves the instrument is at hand.</summary>
        public static bool LinkInstrument(OptimusCloudAccount account, string serial, string iAuth)
        {
            return Wait(() => Succeeds(account, HttpMethod.Post, "instruments/" + Uri.EscapeDataString(serial), new { iAuth }));
        }

        public static bool UnlinkInstrument(OptimusCloudAccount account, string serial)
        {
            return Wait(() => Succeeds(account, HttpMethod.Delete, "instruments/" + Uri.EscapeDataString(serial), null));
        }

        /// <summary>Asks for the maps licence; true only when the server grants it.</summary>
        public static bool RequestMapsLicense(OptimusCloudAccount account)
        {
            return Wait(() => Succeeds(account, HttpMethod.Post, "licences/maps", null));
        }

        #endregion

        #region Sharing

        /// <summary>A link that opens the given measurements; null when none is given.</summary>
        public static async Task<Uri> GetShareLink(OptimusCloudAccount account, ShareInfo[] files)
        {
            HttpResponseMessage response = await Send(account, HttpMethod.Post, "share", files.Select(x => new { name = x.Name, time = x.Time, uniqueId = x.UniqueId, key = Folder(x.Type) + x.UniqueId + ".mtp" })).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string url = (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["url"];
            return string.IsNullOrEmpty(url) ? null : new Uri(url);
        }

        /// <summary>
        /// Downloads the files a share link ("...://opensharedfiles?...") offers into the temp
        /// folder and gives their paths; progress gets the percentage done, on the caller's
        /// context (the window that shows it).
        /// </summary>
        public static async Task<string[]> GetSharedFiles(Uri url, Action<int> progress)
        {
            IProgress<int> report = progress == null ? null : new Progress<int>(progress);
            HttpResponseMessage response = await Send(null, HttpMethod.Get, "share/files" + url.Query, null).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            JArray files = JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            List<string> paths = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                paths.Add(await Download(new Uri((string)files[i]["url"]), (string)files[i]["name"]).ConfigureAwait(false));
                report?.Report((i + 1) * 100 / files.Count);
            }
            return paths.ToArray();
        }

        /// <summary>Downloads the one file a share link offers and gives its path.</summary>
        public static async Task<string> GetSharedFile(Uri url, Action<int> progress)
        {
            string[] files = await GetSharedFiles(url, progress).ConfigureAwait(false);
            return files.FirstOrDefault();
        }

        private static async Task<string> Download(Uri url, string name)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = Timeout;
                byte[] data = await client.GetByteArrayAsync(url).ConfigureAwait(false);
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(name ?? Guid.NewGuid().ToString() + ".mtp"));
                File.WriteAllBytes(path, data);
                return path;
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// The folder of the storage container that holds files of a type. A share names a file
        /// stored as temporary or only permanently by where the uploads put it: Temp, Manual.
        /// </summary>
        internal static string Folder(FileType type)
        {
            type = type == FileType.StoredAsTemp ? FileType.Temp : type == FileType.OnlyStoredPermanently ? FileType.Manual : type;
            return type.ToString().ToLowerInvariant() + "/";
        }

        private static CloudBlockBlob Blob(OptimusCloudAccount account, CloudStorageItem item)
        {
            return account.StorageContainer.GetBlockBlobReference(item.Key);
        }

        private static void Take(CloudStorageItem item, CloudBlob blob)
        {
            item.Size = blob.Properties.Length;
            item.LastModified = blob.Properties.LastModified?.UtcDateTime;
            item.ReadMetadata(blob.Metadata);
        }

        /// <summary>Uploads the item's LocalFile with its details; false when it fails.</summary>
        public static async Task<bool> UploadFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            try
            {
                CloudBlockBlob blob = Blob(account, item);
                item.WriteMetadata(blob.Metadata);
                AccessCondition condition = item.LeaseId == null ? null : AccessCondition.GenerateLeaseCondition(item.LeaseId);
                await blob.UploadFromFileAsync(item.LocalFile, condition, null, null).ConfigureAwait(false);
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the file with its details; into LocalFile, or a new temp file that LocalFile
        /// then names.
        /// </summary>
        public static async Task<bool> DownloadFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            try
            {
                CloudBlockBlob blob = Blob(account, item);
                if (item.LocalFile == null)
                {
                    item.LocalFile = Path.GetTempFileName();
                }
                await blob.DownloadToFileAsync(item.LocalFile, FileMode.Create).ConfigureAwait(false);
                Take(item, blob);
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>True when the file is in the cloud; its details are then read into item.</summary>
        public static async Task<bool> CheckFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            try
            {
                CloudBlockBlob blob = Blob(account, item);
                if (!await blob.ExistsAsync().ConfigureAwait(false))
                {
                    return false;
                }
                await blob.FetchAttributesAsync().ConfigureAwait(false);
                Take(item, blob);
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
        }

        /// <summary>
        /// Locks the file for a minute so that no other machine changes it meanwhile; false when
        /// it is missing or already locked.
        /// </summary>
        public static async Task<bool> LockFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            try
            {
                item.LeaseId = await Blob(account, item).AcquireLeaseAsync(TimeSpan.FromSeconds(LOCK_SECONDS), null).ConfigureAwait(false);
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
        }

        public static bool UnlockFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            if (item.LeaseId == null)
            {
                return false;
            }
            try
            {
                Wait(async () => { await Blob(account, item).ReleaseLeaseAsync(AccessCondition.GenerateLeaseCondition(item.LeaseId)).ConfigureAwait(false); return true; });
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
            finally
            {
                item.LeaseId = null;
            }
        }

        public static async Task<bool> DeleteFile(OptimusCloudAccount account, CloudStorageItem item)
        {
            try
            {
                return await Blob(account, item).DeleteIfExistsAsync().ConfigureAwait(false);
            }
            catch (StorageException)
            {
                return false;
            }
        }

        /// <summary>Stores the item's new Expires on the file.</summary>
        public static bool UpdateExpiry(OptimusCloudAccount account, CloudMeasurementItem item)
        {
            try
            {
                return Wait(async () =>
                {
                    CloudBlockBlob blob = Blob(account, item);
                    await blob.FetchAttributesAsync().ConfigureAwait(false);
                    blob.Metadata["Expires"] = item.Expires?.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    await blob.SetMetadataAsync().ConfigureAwait(false);
                    return true;
                });
            }
            catch (StorageException)
            {
                return false;
            }
        }

        /// <summary>The files of a type (below prefix, within the type's folder), with their details.</summary>
        public static IList<T> ListFiles<T>(OptimusCloudAccount account, FileType container = FileType.Manual, string prefix = "") where T : CloudStorageItem, new()
        {
            string folder = Folder(container);
            return Wait(async () =>
            {
                List<T> items = new List<T>();
                BlobContinuationToken token = null;
                do
                {
                    BlobResultSegment segment = await account.StorageContainer.ListBlobsSegmentedAsync(folder + prefix, true, BlobListingDetails.Metadata, null, token, null, null).ConfigureAwait(false);
                    foreach (CloudBlob blob in segment.Results.OfType<CloudBlob>())
                    {
                        T item = new T() { Type = container, Name = blob.Name.Substring(folder.Length) };
                        Take(item, blob);
                        items.Add(item);
                    }
                    token = segment.ContinuationToken;
                }
                while (token != null);
                return (IList<T>)items;
            });
        }

        /// <summary>The names of the folders directly within a type's folder.</summary>
        public static IList<string> ListDirectories(OptimusCloudAccount account, FileType container)
        {
            string folder = Folder(container);
            return Wait(async () =>
            {
                List<string> names = new List<string>();
                BlobContinuationToken token = null;
                do
                {
                    BlobResultSegment segment = await account.StorageContainer.ListBlobsSegmentedAsync(folder, false, BlobListingDetails.None, null, token, null, null).ConfigureAwait(false);
                    names.AddRange(segment.Results.OfType<CloudBlobDirectory>().Select(x => x.Prefix.Substring(folder.Length).TrimEnd('/')));
                    token = segment.ContinuationToken;
                }
                while (token != null);
                return (IList<string>)names;
            });
        }

        #endregion
    }
}
