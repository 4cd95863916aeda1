/*
 * Tests Settings as an ordered list of named servers: adding, lookup by position and by name,
 * moving, removing and renaming. After every change, each server's Index must equal its position,
 * and lookup by name must return the same object as lookup by position.
 */
using Xunit;

namespace CydaLix.PINsafeTools.Tests
{
    public class ServerListTests
    {
        private static Settings ThreeServers()
        {
            // The collection initializer calls Add for each item; AssertOrder later expects only
            // a, b and c, so the string adds no server.
            return new Settings
            {
                new ServerSettings("a"), new ServerSettings("b"), new ServerSettings("c"), "not a server"
            };
        }

        private static void AssertOrder(Settings settings, params string[] names)
        {
            Assert.Equal(names, settings.ServerNames);
            for (int i = 0; i < names.Length; i++)
            {
                Assert.Equal(i, settings[i].Index);
                Assert.Same(settings[i], settings[names[i]]);
            }
        }

        [Fact]
        public void AddServerRefusesEmptyAndDuplicateNames()
        {
            var settings = new Settings();
            // Configured is false with no servers, true once a server with its default Server
            // value is added, and false again when that server's Server is emptied.
            Assert.False(settings.Configured);
            ServerSettings added = settings.AddServer("a");
            Assert.NotNull(added);
            Assert.Null(settings.AddServer("a"));
            Assert.Null(settings.AddServer(""));
            Assert.True(settings.Contains("a"));
            Assert.False(settings.Contains("b"));
            Assert.True(settings.Configured);
            added.Server = "";
            Assert.False(settings.Configured);

            settings.AddServer(new ServerSettings("b"));
            AssertOrder(settings, "a", "b");
            AssertOrder(ThreeServers(), "a", "b", "c");
        }

        [Fact]
        public void RemoveAndMoveKeepIndexesInStep()
        {
            var settings = ThreeServers();
            // MoveServerUp(2) swaps positions 2 and 1, giving a, c, b; MoveServerDown(0) then
            // swaps 0 and 1, giving c, a, b.
            settings.MoveServerUp(2);
            AssertOrder(settings, "a", "c", "b");
            settings.MoveServerDown(0);
            AssertOrder(settings, "c", "a", "b");
            settings.RemoveServer(0);
            AssertOrder(settings, "a", "b");
        }

        [Fact]
        public void UpdateServerNameKeepsPlaceAndRefusesNameInUse()
        {
            var settings = ThreeServers();
            ServerSettings b = settings["b"];
            // Renaming to a name already in use fails, and so does renaming an object that is not
            // in the list, even if its name matches.
            Assert.False(settings.UpdateServerName(b, "c"));
            Assert.False(settings.UpdateServerName(new ServerSettings("a"), "z"));
            // A successful rename keeps the server at its position, and the old name no longer
            // resolves.
            Assert.True(settings.UpdateServerName(b, "z"));
            AssertOrder(settings, "a", "z", "c");
            Assert.False(settings.Contains("b"));
        }
    }
}
