/*
 * Round-trips data through PersistenceService. This covers contacts through an export file and
 * import, chats and their messages per owning account, settings with codec priorities, and the
 * language setting. It also checks concurrent writes to FileLoggingService. FreshStore empties the
 * store shared under the application name before use; the chat test uses the store of a started
 * application state instead.
 */
using System;
using System.IO;
using System.Linq;
using MinoTec.dto;
using MinoTec.Models;
using MinoTec.Services.impl;
using MinoTec.util.AppSettingsEnums;
using MinoTec.util.Localization;
using Xunit;

namespace MinoTec.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Each call gives a new service over the same emptied store, so data is only seen by
        /// another instance after it has been persisted.
        /// </summary>
        private static PersistenceService FreshStore()
        {
            var service = new PersistenceService("Solnemex");
            service.DeleteAll();
            return service;
        }

        [Fact]
        public void ContactsExportedAndImportedIntoFreshStoreKeepNamesAndNumbers()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // One contact is built with an extra null argument, and both are written to a JSON
            // file.
            FreshStore().ExportContactsAsync(file, new[]
            {
                new ContactModel(0, "15550100001", "Alice"), new ContactModel(0, "4930200002", "Bob", null)
            }).Wait();

            // The second FreshStore empties the store again, so what is restored came from the
            // file. Import alone saves nothing; PersistContactsStateAsync does.
            var store = FreshStore();
            store.PersistContactsStateAsync(store.ImportContactsAsync(file).Result).Wait();

            var restored = store.RestoreContactsAsync().Result.OrderBy(x => x.ContactName).ToList();
            Assert.Equal(new[] { "Alice", "Bob" }, restored.Select(x => x.ContactName));
            Assert.Equal(new[] { "15550100001", "4930200002" }, restored.Select(x => x.ContactNumber));
        }

        [Fact]
        public void ChatMessagesAreRestoredForTheirAccountOnly()
        {
            var state = TestApp.Start();
            var store = state.PersistenceService;
            // The two chats have different owner Uids; restoring for the account with Uid uid-a
            // must return only its chat.
            var own = Chat.Create("sip:200@sip.solnemex.com", "Carol", "200", "uid-a");
            own.AddMessageToHistory(new ChatMessage(new DateTime(2024, 1, 2, 3, 4, 5), "hello", true, "c1", "s1"));
            own.AddMessageToHistory(ChatMessage.CreateFromString("hi back", false));
            var other = Chat.Create("sip:300@sip.solnemex.com", "Dave", "300", "uid-b");
            other.AddMessageToHistory(ChatMessage.CreateFromString("not mine", true));
            store.PersistChatsStateAsync(new[] { own, other }).Wait();

            var account = state.ApplicationEndpoint.CreateAccount(new AccountDto
            {
                Uid = "uid-a", Username = "100001", Password = "alice-pass", Server = "sip.solnemex.com",
                Transport = "PJSIP_TRANSPORT_UDP"
            });

            // RestoreChatsAsync returns the chat without messages. RestoreMessagesForChat loads
            // them separately, in the order they were added, and keeps the explicit time.
            var chat = Assert.Single(store.RestoreChatsAsync(account).Result);
            Assert.Equal(("200", "Carol", "uid-a"), (chat.ContactNumber, chat.ContactName, chat.OwnerUid));
            Assert.Empty(chat.Messages);
            var messages = store.RestoreMessagesForChat(chat).Result.ToList();
            Assert.Equal(new[] { "hello", "hi back" }, messages.Select(x => x.Message));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), messages[0].Time);
            Assert.True(messages[0].IsIncoming);
            Assert.False(messages[1].IsIncoming);
        }

        [Fact]
        public void SettingsAndCodecsAreSavedAndRestored()
        {
            var store = FreshStore();
            // Null rather than default values means nothing has been saved yet.
            Assert.Null(store.RestoreSettings().Result);
            Assert.Null(store.RestoreCodecs().Result);

            store.PersistApplicationSettings(
                new ApplicationSettingsModel
                {
                    Speaker = "Speakers", SpeakerDriver = "WASAPI", Microphone = "Mic", IsEcEnabled = true,
                    AutoAnswer = true, SoundNamePath = "ring.wav", IsLogFileEnabled = true
                },
                new[] { new Codec("PCMA/8000/1", 200), new Codec("opus/48000/2", 10) }).Wait();

            var settings = store.RestoreSettings().Result;
            Assert.Equal(("Speakers", "WASAPI", "Mic", "ring.wav"),
                (settings.Speaker, settings.SpeakerDriver, settings.Microphone, settings.SoundNamePath));
            Assert.True(settings.IsEcEnabled && settings.AutoAnswer && settings.IsLogFileEnabled);
            // Flags not set in the saved model restore as false.
            Assert.False(settings.IsVadEnabled || settings.RestrictIncoming);
            // Codecs restore with their ids and priorities, in the order saved.
            Assert.Equal(new[] { ("PCMA/8000/1", 200), ("opus/48000/2", 10) },
                store.RestoreCodecs().Result.Select(x => (x.Id, x.Priority)));
        }

        [Fact]
        public void LanguageIsSavedAndRestored()
        {
            var store = FreshStore();
            // English is returned while no language has been saved.
            Assert.Equal(Language.English, store.RestoreLanguageSetting().Result);

            store.PersistLanguageSetting(Language.Polish).Wait();

            // A separate service instance reads the saved language, so the value comes from
            // storage rather than memory.
            Assert.Equal(Language.Polish, new PersistenceService("Solnemex").RestoreLanguageSetting().Result);
        }

        [Fact]
        public void LogEntriesWrittenAtOnceAreAllKept()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // With the minimum level at Debug, Info entries are written.
            var logger = new FileLoggingService(Splat.LogLevel.Debug, file);

            // Twenty tasks log at once. Exactly twenty lines in the file show that no entry was
            // lost or merged when writes overlapped.
            System.Threading.Tasks.Task.WaitAll(Enumerable.Range(0, 20)
                .Select(i => System.Threading.Tasks.Task.Run(() => logger.Log("entry " + i, Splat.LogLevel.Info))).ToArray());

            Assert.Equal(20, File.ReadAllLines(file).Length);
        }
    }
}
