/*
 * Persists the app's state in Akavache's static BlobCache caches and reads it back. Accounts and
 * the default account uid sit in BlobCache.Secure, while calls, contacts, chats with their
 * messages, settings, codecs and the log and language options sit in BlobCache.UserAccount. Each
 * item is stored under a string key that the private Get and Create helpers build from the item's
 * own fields. Persisting an item whose key fields match a stored one replaces it, and a delete
 * must rebuild the same key from the same field values. Single-item reads that fail for any
 * reason, a missing key included, return null, an empty value or a default rather than throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Akavache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MinoTec.dto;
using MinoTec.Models;
using MinoTec.util.AppSettingsEnums;
using MinoTec.util.Localization;

namespace MinoTec.Services.impl
{
    /// <summary>
    /// The store of accounts, history, contacts, chats and settings. Accounts and the default uid
    /// go to the secure cache, everything else to the user account cache. Contacts are exported
    /// to and imported from a JSON file directly; the file service is not needed for that.
    /// </summary>
    public class PersistenceService : IPersistenceService
    {
        /// <summary>
        /// Stored as a plain string, so typed reads such as GetAllObjects&lt;AccountDto&gt; do not
        /// return it alongside the accounts.
        /// </summary>
        private const string DefaultAccountUidKey = "default-uid";

        public PersistenceService(string appName = "Solnemex", IFileService fileService = null)
        {
            // Akavache derives its cache storage from ApplicationName, so this service must be
            // constructed before any BlobCache cache is first touched.
            BlobCache.ApplicationName = appName;
        }

        public async Task PersistAccountStateAsync(AccountDto account, string password)
        {
            // The key comes from account.Uid alone, so saving a second account with the same Uid
            // replaces the first.
            await BlobCache.Secure.InsertObject(GetAccountKey(account), account);
        }

        public async Task<AccountDto> RestoreAccountAsync(string uid)
        {
            try
            {
                // A uid that was never stored gives null, not an exception.
                return await BlobCache.Secure.GetObject<AccountDto>(CreateAccountKey(uid));
            }
            catch
            {
                return null;
            }
        }

        public async Task<IEnumerable<AccountDto>> RestoreAccountsAsync()
        {
            // Returns every AccountDto object in the secure cache, whatever its key.
            return await BlobCache.Secure.GetAllObjects<AccountDto>();
        }

        public async Task DeleteAccountAsync(string accountUid)
        {
            // Only the account entry is removed; the stored default uid is untouched and may still
            // name this account afterwards.
            await BlobCache.Secure.Invalidate(CreateAccountKey(accountUid));
        }

        public async Task SetDefaultAccountUidAsync(string uid)
        {
            await BlobCache.Secure.InsertObject(DefaultAccountUidKey, uid);
        }

        public async Task<string> GetDefaultAccountUidAsync()
        {
            try
            {
                return await BlobCache.Secure.GetObject<string>(DefaultAccountUidKey);
            }
            catch
            {
                // An empty string stands for "no default set", so callers must check for it rather
                // than for null.
                return "";
            }
        }

        public async Task PersistHistoryCallsAsync(IEnumerable<HistoryCallModel> historyCalls)
        {
            // Calls are written one at a time, and a failing insert stops the rest from being
            // written.
            foreach (var call in historyCalls)
                await PersistHistoryCallStateAsync(call);
        }

        public async Task PersistHistoryCallStateAsync(HistoryCallModel call)
        {
            await BlobCache.UserAccount.InsertObject(GetCallKey(call), call);
        }

        public async Task<IEnumerable<HistoryCallModel>> RestoreHistoryCallsAsync()
        {
            var calls = await BlobCache.UserAccount.GetAllObjects<HistoryCallModel>();
            // Calls with a null or blank caller number are dropped. AsParallel gives no ordering
            // guarantee, and the query runs only when the caller enumerates it.
            return calls.AsParallel().Where(call => !string.IsNullOrWhiteSpace(call.CallerNumber));
        }

        public async Task DeleteCallAsync(HistoryCallModel historyCall)
        {
            // The key is rebuilt from date, hidden type and caller number, so these must still
            // match the values used when the call was persisted.
            await BlobCache.UserAccount.Invalidate(GetCallKey(historyCall));
        }

        public async Task PersistContactsStateAsync(IEnumerable<ContactModel> contacts)
        {
            foreach (var contact in contacts) await PersistContactStateAsync(contact);
        }

        public async Task PersistContactStateAsync(ContactModel contact)
        {
            await BlobCache.UserAccount.InsertObject(GetContactKey(contact), contact);
        }

        public async Task<ContactModel> RestoreContactAsync(string number)
        {
            try
            {
                // The number must equal the ContactNumber the contact was saved with, since that
                // is the only part of its key.
                return await BlobCache.UserAccount.GetObject<ContactModel>(CreateContactKey(number));
            }
            catch
            {
                return null;
            }
        }

        public async Task<IEnumerable<ContactModel>> RestoreContactsAsync()
        {
            return await BlobCache.UserAccount.GetAllObjects<ContactModel>();
        }

        public async Task DeleteContactAsync(ContactModel contact)
        {
            await BlobCache.UserAccount.Invalidate(GetContactKey(contact));
        }

        public async Task<ApplicationSettingsModel> RestoreSettings()
        {
            try
            {
                return await BlobCache.UserAccount.GetObject<ApplicationSettingsModel>(CreateAppSettingsKey());
            }
            catch
            {
                return null;
            }
        }

        public void DeleteAll()
        {
            // User data is cleared first, then accounts and the default uid.
            BlobCache.UserAccount.InvalidateAll();
            BlobCache.Secure.InvalidateAll();
        }

        public async Task PersistLogOptions(bool isLogOn)
        {
            await BlobCache.UserAccount.InsertObject(CreateLogOptionsKey(), isLogOn);
        }

        public async Task<bool> RestoreLogOptions()
        {
            try
            {
                // Nothing stored reads as false, so logging counts as off until PersistLogOptions
                // is called.
                return await BlobCache.UserAccount.GetObject<bool>(CreateLogOptionsKey());
            }
            catch
            {
                return false;
            }
        }

        public async Task PersistChatsStateAsync(IEnumerable<Chat> chats)
        {
            foreach (var chat in chats)
                await PersistChatStateAsync(chat);
        }

        public async Task PersistChatStateAsync(Chat chat)
        {
            // A chat with no messages is not written, and a copy saved earlier is neither updated
            // nor removed. Otherwise the chat and its message list go under two separate keys.
            if (chat.Messages.Any())
            {
                await BlobCache.UserAccount.InsertObject(GetChatKey(chat), chat);
                // The explicit IEnumerable<ChatMessage> type argument matches the type
                // RestoreMessagesForChat requests for the same key.
                await BlobCache.UserAccount.InsertObject<IEnumerable<ChatMessage>>(GetMessagesKey(chat), chat.Messages);
            }
        }

        public async Task<IEnumerable<Chat>> RestoreAllChatsAsync()
        {
            return await BlobCache.UserAccount.GetAllObjects<Chat>();
        }

        public async Task<IEnumerable<Chat>> RestoreChatsAsync(AccountModel account)
        {
            var chats = await RestoreAllChatsAsync();
            // ToList runs the owner filter once, so later enumerations do not repeat it.
            return chats.Where(chat => chat.OwnerUid == account.Uid).ToList();
        }

        public async Task DeleteChatAsync(Chat chat)
        {
            await BlobCache.UserAccount.Invalidate(GetChatKey(chat));
            // Both keys are removed so a deleted chat leaves no message list behind under its msg
            // key.
            await BlobCache.UserAccount.Invalidate(GetMessagesKey(chat));
        }

        public async Task<IEnumerable<ChatMessage>> RestoreMessagesForChat(Chat chat)
        {
            try
            {
                return await BlobCache.UserAccount.GetObject<IEnumerable<ChatMessage>>(GetMessagesKey(chat));
            }
            catch
            {
                // A chat with no stored messages restores none.
                return new List<ChatMessage>();
            }
        }

        public async Task PersistApplicationSettings(ApplicationSettingsModel settings, IEnumerable<Codec> codecsSettings)
        {
            await BlobCache.UserAccount.InsertObject(CreateAppSettingsKey(), settings);
            // Codecs sit under their own key, so RestoreSettings and RestoreCodecs succeed or fall
            // back independently of each other.
            await BlobCache.UserAccount.InsertObject(CreateCodecsKey(), codecsSettings);
        }

        public async Task<IEnumerable<Codec>> RestoreCodecs()
        {
            try
            {
                return await BlobCache.UserAccount.GetObject<IEnumerable<Codec>>(CreateCodecsKey());
            }
            catch
            {
                // Null means no codec list has been saved yet.
                return null;
            }
        }

        public async Task PersistLanguageSetting(Language lang)
        {
            await BlobCache.UserAccount.InsertObject(CreateLangOptionKey(), lang);
        }

        public async Task<Language> RestoreLanguageSetting()
        {
            try
            {
                return await BlobCache.UserAccount.GetObject<Language>(CreateLangOptionKey());
            }
            catch
            {
                // With nothing stored, the language reads as the enum's default, English.
                return default(Language);
            }
        }

        public async Task ExportContactsAsync(string fileName, IEnumerable<ContactModel> contacts)
        {
            using (var writer = new StreamWriter(fileName))
            {
                // StreamWriter with a path creates the file or overwrites an existing one. The
                // whole contact list is written as one indented JSON array.
                await writer.WriteAsync(JsonConvert.SerializeObject(contacts, Formatting.Indented));
            }
        }

        public async Task<List<ContactModel>> ImportContactsAsync(string fileName)
        {
            using (var reader = new StreamReader(fileName))
            {
                // The whole file is read at once. A missing file or malformed JSON throws to the
                // caller, since nothing here catches it.
                return JsonConvert.DeserializeObject<List<ContactModel>>(await reader.ReadToEndAsync());
            }
        }

        private static string GetAccountKey(AccountDto account)
        {
            return CreateAccountKey(account.Uid);
        }

        private static string GetContactKey(ContactModel contact)
        {
            return CreateContactKey(contact.ContactNumber);
        }

        private static string GetCallKey(HistoryCallModel call)
        {
            // The timestamp is formatted to the second, in the order year-month-day, then seconds,
            // minutes and hours. Two calls with the same second, hidden type and caller number
            // therefore get one key, and the later one replaces the earlier.
            return CreateCallKey(call.CreationDateTime.ToString("yy-MM-dd:ss-mm-HH"), call.HiddenType.ToString(),
                call.CallerNumber);
        }

        private static string GetChatKey(Chat chat)
        {
            return CreateChatKey(chat.ContactSipUri, chat.OwnerUid);
        }

        private static string GetMessagesKey(Chat chat)
        {
            return CreateMessagesKey(chat.ContactSipUri, chat.OwnerUid);
        }

        private static string CreateAccountKey(string uid)
        {
            return "account:" + uid;
        }

        private static string CreateContactKey(string number)
        {
            return "contact:" + number;
        }

        private static string CreateCallKey(string dateOfCall, string typeOfCall, string callerNumber)
        {
            // The layout is "call:" + date + ';' + type + '-' + number.
            return "call:" + dateOfCall + ';' + typeOfCall + '-' + callerNumber;
        }

        private static string CreateChatKey(string contactSipUri, string ownerUid)
        {
            // With contactSipUri "a" and ownerUid "b", the key is "chat:a-b". CreateMessagesKey
            // builds the matching "msg:a-b" from the same two fields.
            return "chat:" + contactSipUri + '-' + ownerUid;
        }

        private static string CreateCodecsKey()
        {
            return "codecs";
        }

        private static string CreateAppSettingsKey()
        {
            return "settings";
        }

        private static string CreateLogOptionsKey()
        {
            return "log-options";
        }

        private static string CreateLangOptionKey()
        {
            return "language";
        }

        private static string CreateMessagesKey(string contactSipUri, string ownerUid)
        {
            // Shares the chat key's suffix, so a chat and its messages can always be found or
            // removed as a pair from the same Chat.
            return "msg:" + contactSipUri + '-' + ownerUid;
        }
    }
}
