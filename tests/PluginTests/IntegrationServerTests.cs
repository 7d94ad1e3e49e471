using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PluginTests
{
    /// <summary>The integration plug-in's jobs against the Jama stand-in, on a free loopback port.</summary>
    public class IntegrationServerTests : IDisposable
    {
        readonly JamaServer.JamaServer server;
        readonly int port;
        readonly Recorder host = new Recorder();

        public IntegrationServerTests()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped at once so the server can
            // bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // jdoe must be a user in seed.json, or the constructor throws ArgumentException. The
            // seed is read from beside the test assembly.
            server = new JamaServer.JamaServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"), "jdoe", "secret");
            server.Start(port);
        }

        public void Dispose() => server.Stop();

        void Configure(string password = "secret") =>
            host.Plugin.SetConfiguration("{\"serverProtocol\":\"http\",\"serverName\":\"127.0.0.1:" + port + "\",\"username\":\"jdoe\",\"password\":\"" + password + "\"}");

        /// <summary>Opens a container as the host does: its menu, then its items.</summary>
        void Open(int level, int id)
        {
            host.Plugin.GetMenuList("{\"level\":" + level + ",\"currentID\":\"" + id + "\"}");
            host.Plugin.GetItemList("{\"level\":" + level + ",\"currentID\":\"" + id + "\"}");
        }

        /// <summary>
        /// Reads the server's Store directly, not over HTTP, to see what POST and PUT stored.
        /// Single throws if the id is missing or appears twice.
        /// </summary>
        JToken StoredItem(string id) => server.Store["items"].Single(i => (string)i["id"] == id);

        [Fact]
        public void GetTypesListsTheServedTypesThatHaveAMapping()
        {
            Configure();
            host.Plugin.GetTypes("{}");

            Assert.Empty(host.Errors);
            // Expected arrays are in the plug-in's emitting order: only the seed types that have a
            // mapping, by id.
            Assert.Equal(new[] { "FLD", "TXT", "UC" }, host.Values("id"));
            Assert.Equal(new[] { "Package", "Requirement", "Use Case" }, host.Values("name"));
        }

        [Fact]
        public void GetDefaultTypeMappingStartsWithTheDefaultRow()
        {
            Configure();
            host.Plugin.GetDefaultTypeMapping("{}");

            // A Default row mapped to UML::UseCase comes first, then one row for each type that
            // GetTypes lists.
            Assert.Equal(new[] { "Default", "FLD", "TXT", "UC" }, host.Values("externalType"));
            Assert.Equal(new[] { "UseCase", "Package", "Requirement", "Use Case" }, host.Values("internalType"));
            Assert.Equal(new[] { "UML::UseCase", "Extended::Maintenance", "Extended::Maintenance", "UML::UseCase" }, host.Values("toolbox"));
        }

        [Fact]
        public void GetMenuListListsTopProjectsThenTheFoldersAtAProjectRoot()
        {
            Configure();
            host.Plugin.GetMenuList("{\"level\":1}");
            // Level 1 lists the projects. Level 2 with currentID 10 lists only the folders at that
            // project's root, here one.
            Assert.Equal(new[] { "10", "20" }, host.Values("id"));
            Assert.Equal(new[] { "Flight Controls", "Ground Station" }, host.Values("name"));

            // Clearing between calls keeps Values to the second call's rows only.
            host.Properties.Clear();
            host.Plugin.GetMenuList("{\"level\":2,\"currentID\":\"10\"}");
            Assert.Equal(new[] { "1001" }, host.Values("id"));
            Assert.Equal(new[] { "Requirements" }, host.Values("name"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void GetItemListListsTheRootItemsThenTheItemsInAFolder()
        {
            Configure();
            host.Plugin.GetMenuList("{\"level\":2,\"currentID\":\"10\"}");
            host.Properties.Clear();
            host.Plugin.GetItemList("{\"level\":2,\"currentID\":\"10\"}");

            Assert.Equal(new[] { "1002", "1003" }, host.Values("id"));
            var row = host.Row(0);
            Assert.Equal("TXT", row["type"]);
            Assert.Equal("jdoe", row["createdBy"]);
            Assert.Equal("asmith", row["modifiedBy"]);
            // The link is built from the configured http address, the item id as container and the
            // project id 10.
            Assert.Equal("http://127.0.0.1:" + port + "/perspective.req#/containers/1002?projectId=10", row["url"]);
            Assert.Equal("UC", host.Row(1)["type"]);

            host.Properties.Clear();
            Open(3, 1001);
            // Level 3 with currentID 1001 lists the items whose parent is that folder.
            Assert.Equal(new[] { "1004", "1005" }, host.Values("id"));
            Assert.Equal(new[] { "Stall warning", "Trim limits" }, host.Values("name"));

            // Items asked for right after another container's menu are that container's own.
            host.Plugin.GetMenuList("{\"level\":2,\"currentID\":\"10\"}");
            host.Properties.Clear();
            host.Plugin.GetItemList("{\"level\":2,\"currentID\":\"20\"}");
            Assert.Equal(new[] { "2001" }, host.Values("id"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void GetItemResolvesPriorityDescriptionAndParent()
        {
            Configure();
            host.Plugin.GetMenuList("{\"level\":1}");
            Open(2, 10);
            host.Properties.Clear();
            host.Plugin.GetItem("{\"itemID\":\"1002\"}");

            var row = host.Row(0);
            Assert.Equal("High", row["priority"]);
            // The ampersand in the description arrives HTML-escaped, and priority arrives as a
            // readable name.
            Assert.Equal("The pitch &amp; roll loop", row["description"]);
            Assert.Equal("Flight Controls", row["parent"]);
            Assert.Equal("Pitch control", row["name"]);
            Assert.False(row.ContainsKey("project"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void GetItemsEmitsEachIdOnce()
        {
            Configure();
            Open(2, 10);
            host.Properties.Clear();
            // 1002 is asked for twice but yields one row. Rows are numbered 0 and 1 in first-seen
            // order.
            host.Plugin.GetItems("{\"itemIDs\":\"1002,1003,1002\"}");

            Assert.Equal(new[] { "1002", "1003" }, host.Values("id"));
            Assert.Equal(new[] { 0, 1 }, host.Properties.Where(p => p.id == "id").Select(p => p.index));
        }

        [Fact]
        public void GetItemNotesAndDiscussionReadTheCachedItem()
        {
            Configure();
            Open(2, 10);
            host.Properties.Clear();
            host.Plugin.GetItemNotes("{\"itemID\":\"1003\"}");
            Assert.Equal(new[] { "<p>The pilot takes over</p>" }, host.Values("description"));

            host.Properties.Clear();
            host.Plugin.GetItemDiscussion("{\"itemID\":\"1003\"}");
            Assert.Equal("asmith", host.Row(0)["authorName"]);
            Assert.Equal("<p>The pilot takes over</p>", host.Row(0)["comment"]);
        }

        [Fact]
        public void PostNewItemCreatesUnderTheProjectRootAndUnderAFolder()
        {
            Configure();
            Open(2, 10);
            host.Properties.Clear();
            // level1ID and currentID are both 10, so the item goes to the project root. The
            // non-ASCII title checks that the text survives the JSON round trip. The new id is
            // taken from the single id row emitted.
            host.Plugin.PostNewItem("{\"title\":\"Yaw damper \u00fc\",\"description\":\"<p>Damp</p>\",\"level1ID\":\"10\",\"currentID\":\"10\"}");
            var atRoot = StoredItem(Assert.Single(host.Values("id")));
            Assert.Equal("Yaw damper \u00fc", (string)atRoot["fields"]["name"]);
            Assert.Equal(33, (int)atRoot["itemType"]);
            Assert.Equal(10, (int)atRoot["location"]["parent"]["project"]);
            Assert.Equal(JTokenType.Null, atRoot["location"]["parent"]["item"].Type);

            // The root was listed last; the new id is still the one made in the folder.
            host.Properties.Clear();
            // currentID 1001 is a folder, so the stored parent item is 1001 rather than null.
            host.Plugin.PostNewItem("{\"title\":\"Flap limits\",\"description\":\"\",\"level1ID\":\"10\",\"currentID\":\"1001\"}");
            var inFolder = StoredItem(Assert.Single(host.Values("id")));
            Assert.Equal("Flap limits", (string)inFolder["fields"]["name"]);
            Assert.Equal(1001, (int)inFolder["location"]["parent"]["item"]);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PostUpdateItemReachesTheServerEveryTime()
        {
            Configure();
            Open(2, 10);
            foreach (var title in new[] { "Pitch v2", "Pitch v3", "Pitch \u00e9" })
            {
                host.Plugin.PostUpdateItem("{\"itemID\":\"1002\",\"currentID\":\"1001\",\"level1ID\":\"10\",\"title\":\"" + title + "\",\"description\":\"<b>Tight</b> loop\"}");
                Assert.Empty(host.Errors);
                Assert.Equal(title, (string)StoredItem("1002")["fields"]["name"]);
            }
            // The tags in the sent description do not reach the server, only its text.
            Assert.Equal("Tight loop", (string)StoredItem("1002")["fields"]["description"]);
            Assert.Equal(1001, (int)StoredItem("1002")["location"]["parent"]["item"]);

            // A refused update reaches SetError.
            host.Plugin.PostUpdateItem("{\"itemID\":\"9999\",\"currentID\":\"10\",\"level1ID\":\"10\",\"title\":\"x\",\"description\":\"\"}");
            Assert.Contains("404", Assert.Single(host.Errors));
        }

        [Fact]
        public void AWrongPasswordListsNothingUntilSetAuthorisation()
        {
            // With a wrong password the server answers 401, so GetMenuList reports an error and
            // emits no rows. SetAuthorisation then changes the credentials without another
            // SetConfiguration.
            Configure("wrong");
            host.Plugin.GetMenuList("{\"level\":1}");
            Assert.NotEmpty(host.Errors);
            Assert.Empty(host.Properties);

            host.Errors.Clear();
            host.Plugin.SetAuthorisation("{\"username\":\"jdoe\",\"password\":\"secret\"}");
            host.Plugin.GetMenuList("{\"level\":1}");
            Assert.Empty(host.Errors);
            Assert.Equal(new[] { "10", "20" }, host.Values("id"));
        }

        [Fact]
        public void GetItemListWithoutCurrentIdEmitsNothing()
        {
            Configure();
            // An empty currentID yields neither rows nor an error, with no listing made
            // beforehand.
            host.Plugin.GetItemList("{\"level\":2,\"currentID\":\"\"}");

            Assert.Empty(host.Properties);
            Assert.Empty(host.Errors);
        }
    }
}
