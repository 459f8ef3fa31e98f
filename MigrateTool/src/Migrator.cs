/*
 * Migrates data from an INI settings file, a contacts XML file and per-account message XML files
 * into a persistence service. The INI text is split into bracketed sections, which yield the
 * accounts and call history. The parsed accounts and contacts then feed the message step, which
 * finds chat folders by account username and names chats from contacts. Everything found is
 * persisted at the end, one blocking call per category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MinoTec;
using MinoTec.dto;
using MinoTec.Models;
using MinoTec.Services.impl;
using MinoTec.util;

namespace MigrateTool
{
    public static class Migrator
    {
        /// <summary>
        /// Accounts and contacts must be parsed before MigrateMessages, because it needs account
        /// usernames and uids and the contact names. Persisting happens only after all parsing
        /// succeeds, so an exception while parsing leaves nothing written.
        /// </summary>
        public static void Migrate(string iniPath, string contactsPath, string basePath)
        {
            var iniData = File.ReadAllText(iniPath, Encoding.Default);
            // Splitting on '[' leaves each section's text starting with its name and closing
            // bracket, such as "Account1]..." or "Calls]...". Any text before the first '['
            // becomes a part that neither filter below matches.
            var parts = iniData.Split(new[] { '[' });

            // Every section whose name starts with "Account" is treated as one account, so several
            // accounts can be migrated.
            var rawAccounts = parts.Where(str => str.StartsWith("Account"));
            var rawCallsBlock = parts.FirstOrDefault(str => str.StartsWith("Calls]"));

            string[] rawCalls = null;

            if (!string.IsNullOrWhiteSpace(rawCallsBlock))
            {
                // Drops the header up to and including ']'. Splitting on both characters handles
                // either line ending; blank lines are discarded, so every entry left should be a
                // call record.
                rawCalls = rawCallsBlock.Remove(0, rawCallsBlock.IndexOf(']') + 1)
                    .Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }

            var foundAccounts = MigrateAccounts(rawAccounts);

            var foundCalls = MigrateHistory(rawCalls);

            var foundContacts = MigrateContacts(File.ReadAllText(contactsPath, Encoding.Default));

            var foundChats = MigrateMessages(basePath, foundAccounts, foundContacts);

            // Each category is persisted only when it has items, and each call is waited on before
            // the next starts.
            PersistenceService service = new PersistenceService("Solnemex");

            if (foundCalls.Count() != 0)
            {
                service.PersistHistoryCallsAsync(foundCalls).Wait();
            }

            if (foundContacts.Count() != 0)
            {
                service.PersistContactsStateAsync(foundContacts).Wait();
            }

            if (foundChats.Count() != 0)
            {
                service.PersistChatsStateAsync(foundChats).Wait();
            }

            // Accounts are persisted in parallel, and each call blocks its own worker until it
            // finishes.
            foundAccounts.AsParallel().ForAll(acc =>
            {
                service.PersistAccountStateAsync(acc, "").Wait();
            });
        }

        /// <summary>
        /// Returns an empty list for blank text, so a missing or empty contacts file migrates no
        /// contacts instead of failing in LoadXml.
        /// </summary>
        private static IEnumerable<ContactModel> MigrateContacts(string contactsXmlData)
        {
            if (string.IsNullOrWhiteSpace(contactsXmlData))
            {
                return new List<ContactModel>();
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, the document does not fetch external DTDs or entities while
            // loading.
            doc.XmlResolver = null;
            doc.LoadXml(contactsXmlData);

            var foundContacts = new List<ContactModel>();

            XmlNode root = doc.DocumentElement.SelectSingleNode("/contacts");

            // Every child of the contacts root is read as one contact, and a node without both a
            // number and a name attribute is skipped.
            foreach (XmlNode node in root.ChildNodes)
            {
                string contactNumber = node.Attributes["number"]?.InnerText;
                string contactName = node.Attributes["name"]?.InnerText;

                if (contactNumber is not null && contactName is not null)
                {
                    // Takes the name's bytes in the system default encoding and decodes them again
                    // as UTF-8.
                    contactName = Encoding.UTF8.GetString(Encoding.Default.GetBytes(contactName.ToCharArray()));
                    ContactModel contact = new ContactModel(0, contactNumber, contactName);

                    foundContacts.Add(contact);
                }
            }

            return foundContacts;
        }

        /// <summary>
        /// Each raw call line has the form key=value, where the value holds at least five
        /// ';'-separated fields. Example: "1=a;b;1;60;5" becomes an incoming call with fields b and
        /// a, the integer 5, and the time 60 seconds after the Unix epoch converted to local time.
        /// </summary>
        private static IEnumerable<HistoryCallModel> MigrateHistory(IEnumerable<string>? rawCalls)
        {
            List<HistoryCallModel> parsedCalls = new();

            if (rawCalls == null || !rawCalls.Any())
            {
                return parsedCalls;
            }

            rawCalls.ToList().ForEach(rawCall =>
            {
                var firstSplit = rawCall.Split(new[] { '=' });
                // Only the text between the first and second '=' is used. A line without '=' or
                // with fewer than five fields throws here or below.
                var data = firstSplit[1].Split(new[] { ';' }, StringSplitOptions.None);

                // "0" maps to outgoing and "1" to incoming. Any other code, including an empty
                // one, maps to missed.
                var hiddenType = data[2] switch
                {
                    "0" => CallType.outgoing,
                    "1" => CallType.incoming,
                    _ => CallType.missed
                };

                HistoryCallModel parsed = new HistoryCallModel(data[1], hiddenType, int.Parse(data[4]), data[0],
                    DateTimeOffset.FromUnixTimeSeconds(long.Parse(data[3])).DateTime.ToLocalTime(), "", "");


                parsedCalls.Add(parsed);
            });

            return parsedCalls;
        }

        private static IEnumerable<AccountDto> MigrateAccounts(IEnumerable<string>? rawAccounts)
        {
            List<AccountDto> parsedAccounts = new();

            if (rawAccounts == null || !rawAccounts.Any())
            {
                return parsedAccounts;
            }

            foreach (var rawAccount in rawAccounts)
            {
                AccountDto parsedAccount = new AccountDto();

                // Drops the section name up to and including ']', so only the key=value lines are
                // left.
                var rawJustAccount = rawAccount.Remove(0, rawAccount.IndexOf(']') + 1);

                var records = rawJustAccount.Split(new[]
                {
                    "\r", "\n"
                }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var record in records)
                {
                    var kvp = record.Split(new[] { '=' });
                    // Unknown keys are ignored, and a key that appears twice keeps its last value.
                    switch (kvp[0])
                    {
                        case "profile":
                            parsedAccount.Server = kvp[1];
                            break;
                        case "displayname":
                            if (!string.IsNullOrWhiteSpace(kvp[1]))
                            {
                                parsedAccount.Notename = kvp[1];
                            }
                            break;
                        case "guid":
                            parsedAccount.Uid = kvp[1];
                            break;
                        case "username":
                            parsedAccount.Username = kvp[1];
                            break;
                        case "password":
                            // The stored password is always "1", whatever value the file holds.
                            parsedAccount.Password = "1";
                            break;
                        case "transport":
                            // Any value other than "tcp" selects UDP, but an empty or blank value
                            // is then switched to TCP.
                            parsedAccount.Transport = kvp[1] == "tcp" ? "PJSIP_TRANSPORT_TCP" : "PJSIP_TRANSPORT_UDP";
                            if (string.IsNullOrWhiteSpace(kvp[1]))
                            {
                                parsedAccount.Transport = "PJSIP_TRANSPORT_TCP";
                            }
                            break;
                        case "enableSTUN":
                            parsedAccount.IsUsingStun = kvp[1].Trim() == "1";
                            break;
                    }

                    // These steps run after every record, so a username read before a blank or
                    // missing displayname becomes the note name. A later non-blank displayname
                    // still overwrites it.
                    parsedAccount.IsPersistent = true;

                    if (string.IsNullOrWhiteSpace(parsedAccount.Notename))
                    {
                        parsedAccount.Notename = parsedAccount.Username;
                    }
                }

                parsedAccounts.Add(parsedAccount);
            }

            return parsedAccounts;
        }

        /// <summary>
        /// Chat files are looked up under basePath/Messages/&lt;username&gt; for each account.
        /// Accounts without that folder are skipped, and each XML file there becomes at most one
        /// chat.
        /// </summary>
        private static IEnumerable<Chat> MigrateMessages(string basePath, IEnumerable<AccountDto> foundAccounts, IEnumerable<ContactModel> foundContacts)
        {
            List<Chat> parsedChats = new();

            if (string.IsNullOrWhiteSpace(basePath) ||!foundAccounts.Any())
            {
                return parsedChats;
            }

            string msgPath = Path.Combine(basePath, "Messages");

            foreach (var acc in foundAccounts)
            {
                string accountMsgPath = Path.Combine(msgPath, acc.Username);

                if (!Directory.Exists(accountMsgPath))
                {
                    continue;
                }

                foreach(var msgFile in Directory.EnumerateFiles(accountMsgPath, "*.xml"))
                {
                    var data = File.ReadAllText(msgFile, Encoding.UTF8);

                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(data);

                    List<ChatMessage> singleMessages = new();

                    XmlNode root = doc.DocumentElement.SelectSingleNode("/chat");

                    string numberTo = root.Attributes["number"]?.InnerText;

                    foreach (XmlNode node in root.ChildNodes)
                    {
                        string type = node.Attributes["type"]?.InnerText;
                        string time = node.Attributes["time"]?.InnerText;
                        string text = node.InnerText.Trim();
                        // A message without a time keeps the default DateTime.
                        DateTime date = default;
                        bool isIncoming = true;

                        if (!string.IsNullOrEmpty(time))
                        {
                            date = DateTimeOffset.FromUnixTimeSeconds(long.Parse(time)).DateTime.ToLocalTime();
                        }
                        if (!string.IsNullOrEmpty(type))
                        {
                            // Only type "0" marks a message as outgoing. A missing type or any
                            // other value counts as incoming.
                            isIncoming = type != "0";
                        }

                        ChatMessage msg = new(date, text, isIncoming, "", "");

                        singleMessages.Add(msg);
                    }

                    // Files with no message nodes produce no chat.
                    if (singleMessages.Count == 0)
                    {
                        continue;
                    }

                    // The chat key is the number with a fixed domain suffix, and the chat is tied
                    // to the account through its uid.
                    Chat result = new(numberTo + "@sip.solnemex.com", acc.Uid, "", "", "", "");
                    result.AddMessageToHistory(singleMessages);

                    // The last message in file order sets the preview line and time, even if an
                    // earlier message has a later timestamp.
                    var lastMsg = singleMessages[singleMessages.Count - 1];
                    result.ContactNumber = numberTo;
                    // Uses the first contact whose number matches exactly and falls back to the
                    // number itself when there is no match or the name is blank.
                    string? possibleName = foundContacts.FirstOrDefault(contact => contact.ContactNumber == numberTo)?.ContactName;
                    result.ContactName = !string.IsNullOrWhiteSpace(possibleName) ? possibleName : numberTo;
                    result.LastMessageLine = lastMsg.Message;
                    result.LastMessageTime = lastMsg.StringTime;

                    parsedChats.Add(result);
                }
            }

            return parsedChats;
        }
    }
}
