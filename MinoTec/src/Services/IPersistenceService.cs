/*
 * Declares asynchronous storage for accounts, call history, contacts, chats with their messages,
 * application and codec settings, and logging and language options. It also covers contact import
 * and export through a named file. Most data kinds have paired Persist and Restore methods;
 * collection overloads persist many items in one call, while singular ones persist a single item.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MinoTec.dto;
using MinoTec.Models;
using MinoTec.util;
using MinoTec.util.AppSettingsEnums;
using MinoTec.util.Localization;

namespace MinoTec.Services
{
    public interface IPersistenceService
    {
        /// <summary>
        /// The password is passed separately from the account data.
        /// </summary>
        Task PersistAccountStateAsync(AccountDto account, string password);

        Task<AccountDto> RestoreAccountAsync(String uid);

        Task<IEnumerable<AccountDto>> RestoreAccountsAsync();

        Task DeleteAccountAsync(string accountUid);

        /// <summary>
        /// Stores only the account uid, which GetDefaultAccountUidAsync returns as a string.
        /// </summary>
        Task SetDefaultAccountUidAsync(String uid);

        Task<String> GetDefaultAccountUidAsync();

        Task PersistHistoryCallsAsync(IEnumerable<HistoryCallModel> historyCalls);

        Task PersistHistoryCallStateAsync(HistoryCallModel historyCall);

        Task<IEnumerable<HistoryCallModel>> RestoreHistoryCallsAsync();

        Task DeleteCallAsync(HistoryCallModel historyCall);

        Task PersistContactsStateAsync(IEnumerable<ContactModel> contacts);

        Task PersistContactStateAsync(ContactModel contact);

        Task<ContactModel> RestoreContactAsync(String number);

        Task<IEnumerable<ContactModel>> RestoreContactsAsync();

        Task DeleteContactAsync(ContactModel contact);

        Task PersistChatsStateAsync(IEnumerable<Chat> chats);

        Task PersistChatStateAsync(Chat chat);

        Task<IEnumerable<Chat>> RestoreAllChatsAsync();

        Task<IEnumerable<Chat>> RestoreChatsAsync(AccountModel account);


        Task DeleteChatAsync(Chat chat);

        Task<IEnumerable<ChatMessage>> RestoreMessagesForChat(Chat chat);

        /// <summary>
        /// Application and codec settings are persisted in one call but restored separately,
        /// through RestoreSettings and RestoreCodecs.
        /// </summary>
        Task PersistApplicationSettings(ApplicationSettingsModel settings, IEnumerable<Codec> codecsSettings);

        Task<ApplicationSettingsModel> RestoreSettings();

        Task<IEnumerable<Codec>> RestoreCodecs();

        /// <summary>
        /// Unlike the other members, DeleteAll is synchronous and returns no task.
        /// </summary>
        void DeleteAll();

        Task PersistLogOptions(bool isLogOn);

        Task <bool> RestoreLogOptions();

        Task PersistLanguageSetting(Language lang);

        Task<Language> RestoreLanguageSetting();

        Task ExportContactsAsync(string fileName, IEnumerable<ContactModel> contacts);

        Task<List<ContactModel>> ImportContactsAsync(string fileName);
    }
}
