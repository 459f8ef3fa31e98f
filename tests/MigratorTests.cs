/*
 * Migrates an older client's INI settings, contacts XML and per-account message XML files into the
 * persistence store. Each test writes its inputs into a fresh temporary folder and starts from an
 * emptied store, so everything restored comes from one migration. The Migrate helper calls
 * Migrator.Migrate directly; the first test goes through Program.Main and checks its exit code.
 */
using System;
using System.IO;
using System.Linq;
using MigrateTool;
using MinoTec.Services.impl;
using MinoTec.util;
using Xunit;

namespace MinoTec.Tests
{
    public class MigratorTests
    {
        /// <summary>
        /// Base time in Unix seconds; call and message times add offsets in seconds to it.
        /// </summary>
        private const long Time = 1600000000;

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// The store is opened under the application's name, so the constructor empties it; xUnit
        /// creates a new instance for each test.
        /// </summary>
        private readonly PersistenceService _store = new PersistenceService("Solnemex");

        public MigratorTests()
        {
            Directory.CreateDirectory(_folder);
            _store.DeleteAll();
        }

        /// <summary>
        /// Creates subfolders first, so nested paths under the message folder can be written.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private void Migrate(string ini, string contacts = "<contacts></contacts>")
        {
            Migrator.Migrate(Write("settings.ini", ini), Write("contacts.xml", contacts), _folder);
        }

        /// <summary>
        /// Builds an account section whose guid is the given suffix and whose username is u plus
        /// that suffix, followed by the extra key lines. Each line ends in CRLF.
        /// </summary>
        private static string Account(string guid, string lines)
        {
            return $"[Account{guid}]\r\nguid={guid}\r\nusername=u{guid}\r\nprofile=sip.solnemex.com\r\n{lines}";
        }

        [Fact]
        public void MainMigratesAccountsCallsContactsAndChats()
        {
            // Main returns 1 when given one argument, and 0 after a migration from the three
            // paths.
            Assert.Equal(1, Program.Main(new[] { "only-one" }));

            var ini = Write("settings.ini",
                "[Account1]\r\nguid=g1\r\nusername=100001\r\npassword=secret\r\nprofile=sip.solnemex.com\r\n" +
                "displayname=Alice\r\ntransport=udp\r\nenableSTUN=0\r\n" +
                $"[Calls]\r\n1=200;Bob;1;{Time};42\r\n2=300;;0;{Time + 60};5\r\n3=200;Bob;1;{Time - 43200};7\r\n");
            var contacts = Write("contacts.xml", "<contacts><contact number=\"200\" name=\"Bob\" /></contacts>");
            // Message files sit under a folder named for the account's username. Type 1 restores
            // as incoming and 0 as outgoing, and the later message becomes the chat's last line.
            Write("Messages/100001/200.xml",
                $"<chat number=\"200\"><message type=\"1\" time=\"{Time}\">Hi</message>" +
                $"<message type=\"0\" time=\"{Time + 10}\">Hello Bob</message></chat>");

            Assert.Equal(0, Program.Main(new[] { ini, contacts, _folder }));

            var account = Assert.Single(_store.RestoreAccountsAsync().Result);
            // transport=udp maps to the UDP transport, displayname to the note name, and
            // enableSTUN=0 to no STUN.
            Assert.Equal(("g1", "100001", "Alice", "sip.solnemex.com", "PJSIP_TRANSPORT_UDP"),
                (account.Uid, account.Username, account.Notename, account.Server, account.Transport));
            Assert.True(account.IsPersistent);
            Assert.False(account.IsUsingStun);

            var calls = _store.RestoreHistoryCallsAsync().Result.OrderBy(x => x.CreationDateTime).ToList();
            // The same number and type twelve hours earlier on the same day is kept apart.
            Assert.Equal(3, calls.Count);
            // Sorted by time, the entry twelve hours earlier comes first; removing it lines the
            // rest up with entries 1 and 2.
            Assert.Equal(7, calls[0].HiddenCallDuration);
            calls.RemoveAt(0);
            Assert.Equal(("200", "Bob", CallType.incoming, 42), (calls[0].CallerNumber, calls[0].CallerName, calls[0].HiddenType, calls[0].HiddenCallDuration));
            // Call times are converted from Unix seconds to local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Time).LocalDateTime, calls[0].CreationDateTime);
            Assert.Equal(("300", CallType.outgoing, 5), (calls[1].CallerNumber, calls[1].HiddenType, calls[1].HiddenCallDuration));

            var contact = Assert.Single(_store.RestoreContactsAsync().Result);
            Assert.Equal(("200", "Bob"), (contact.ContactNumber, contact.ContactName));

            var chat = Assert.Single(_store.RestoreAllChatsAsync().Result);
            Assert.Equal(("200", "Bob", "g1", "Hello Bob"), (chat.ContactNumber, chat.ContactName, chat.OwnerUid, chat.LastMessageLine));
            var messages = _store.RestoreMessagesForChat(chat).Result.ToList();
            Assert.Equal(new[] { ("Hi", true), ("Hello Bob", false) }, messages.Select(x => (x.Message, x.IsIncoming)));
        }

        [Fact]
        public void AccountsTakeTransportStunAndDisplayNameOrUsername()
        {
            // Both tcp and an empty transport give TCP, while tls gives UDP. enableSTUN=1 with a
            // trailing space counts as on, and a missing key as off. An empty or missing
            // displayname falls back to the username.
            Migrate(Account("1", "transport=tcp\r\nenableSTUN=1 \r\ndisplayname=\r\n") +
                    Account("2", "transport=\r\nenableSTUN=0\r\n") +
                    Account("3", "transport=tls\r\ndisplayname=Office\r\n"));

            // Sorting by Uid puts the results in the order of sections 1 to 3.
            var accounts = _store.RestoreAccountsAsync().Result.OrderBy(x => x.Uid).ToList();
            Assert.Equal(new[] { "PJSIP_TRANSPORT_TCP", "PJSIP_TRANSPORT_TCP", "PJSIP_TRANSPORT_UDP" },
                accounts.Select(x => x.Transport));
            Assert.Equal(new[] { true, false, false }, accounts.Select(x => x.IsUsingStun));
            Assert.Equal(new[] { "u1", "u2", "Office" }, accounts.Select(x => x.Notename));
        }

        [Fact]
        public void CallTypeCodesGiveOutgoingIncomingOrMissed()
        {
            // The last two lines end with a newline alone, as a file saved elsewhere has them.
            Migrate($"[Calls]\r\n1=100;A;0;{Time};1\r\n2=101;B;1;{Time + 1};1\r\n3=102;C;7;{Time + 2};0\n4=103;D;;{Time + 3};0\n");

            // Type 0 maps to outgoing and 1 to incoming; 7 and an empty field both give missed.
            // Sorting by number keeps the order of the entries.
            var calls = _store.RestoreHistoryCallsAsync().Result.OrderBy(x => x.CallerNumber);
            Assert.Equal("outgoing incoming missed missed", string.Join(" ", calls.Select(x => x.HiddenType)));
        }

        [Fact]
        public void ContactsMissingAnAttributeAndMessageFilesWithoutMessagesAreSkipped()
        {
            // This chat file has no message elements, so no chat is stored for it.
            Write("Messages/u1/empty.xml", "<chat number=\"200\"></chat>");

            // Contacts lacking a number or a name are dropped, leaving one; the account still
            // migrates.
            Migrate(Account("1", ""),
                "<contacts><contact number=\"200\" name=\"Bob\" /><contact number=\"300\" /><contact name=\"Eve\" /></contacts>");

            Assert.Equal("Bob", Assert.Single(_store.RestoreContactsAsync().Result).ContactName);
            Assert.Empty(_store.RestoreAllChatsAsync().Result);
            Assert.Single(_store.RestoreAccountsAsync().Result);
        }
    }
}
