/*
 * Checks that favourites and boolean preferences are validated, saved to files in the app's files
 * folder and read back after a simulated restart. The constructor calls TestSetup.ResetApp before
 * every test, so each test starts with no stored favourites. TestSetup.Restart reloads the
 * managers, so any state that survives it must have come from disk. Stored() turns the favourites
 * snapshot into "name@host:port" strings, so one array comparison checks order, names, hosts and
 * ports together.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HMI;
using HMI.Utils;
using Xunit;
using Application = Android.App.Application;

namespace RemoteViewer.Tests
{
    public class FavoritesAndPreferencesTests
    {
        /// <summary>
        /// The tests check whether this file exists to learn whether a save happened at all.
        /// </summary>
        private static string FavoriteFile
        {
            get { return Path.Combine(Application.Context.FilesDir.AbsolutePath, "favorite.bin"); }
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public FavoritesAndPreferencesTests()
        {
            TestSetup.ResetApp();
        }

        private static string[] Stored()
        {
            return AirFavoritesManager.Instance.GetSnapshot()
                .Select(ra => ra.DeviceName + "@" + ra.HostString + ":" + ra.RemoteDisplayPort).ToArray();
        }

        [Fact]
        public void AddedFavouriteIsSavedAndLoadedAfterRestart()
        {
            Assert.Equal(AddNewFavoriteResult.OK, AirFavoritesManager.Instance.AddNewFavorite("Line 1", "panel.local", "6002"));
            Assert.True(File.Exists(FavoriteFile));

            // Only the file can carry the favourite across this restart, so the check below proves
            // it was written and read back, and that the loaded entry is an AirApplication.
            TestSetup.Restart();
            Assert.Equal(new[] { "Line 1@panel.local:6002" }, Stored());
            Assert.IsType<AirApplication>(AirFavoritesManager.Instance.GetSnapshot()[0]);
        }

        /// <summary>
        /// Port 0, 70000 (above 65535), a non-number and an empty string are refused as ports; a
        /// host with a space and an empty host are refused as addresses.
        /// </summary>
        [Theory]
        [InlineData("panel.local", "0", AddNewFavoriteResult.INVALID_PORT)]
        [InlineData("panel.local", "70000", AddNewFavoriteResult.INVALID_PORT)]
        [InlineData("panel.local", "abc", AddNewFavoriteResult.INVALID_PORT)]
        [InlineData("panel.local", "", AddNewFavoriteResult.INVALID_PORT)]
        [InlineData("bad host", "6002", AddNewFavoriteResult.INVALID_IPADDRESS)]
        [InlineData("", "6002", AddNewFavoriteResult.INVALID_IPADDRESS)]
        public void InvalidFavouriteIsRefusedAndNotStored(string host, string port, AddNewFavoriteResult expected)
        {
            Assert.Equal(expected, AirFavoritesManager.Instance.AddNewFavorite("Line 1", host, port));
            Assert.Empty(Stored());
            // With no file, a refused entry is shown to trigger no save.
            Assert.False(File.Exists(FavoriteFile));
        }

        /// <summary>
        /// Duplicates are judged by host and port only: "Other" at the same host and port is
        /// refused, while the same name on port 6003 and "::1" on the same port are both accepted.
        /// </summary>
        [Fact]
        public void SameHostAndPortIsAlreadyAddedWhateverTheName()
        {
            var favorites = AirFavoritesManager.Instance;
            Assert.Equal(AddNewFavoriteResult.OK, favorites.AddNewFavorite("Line 1", "127.0.0.1", "6002"));
            Assert.Equal(AddNewFavoriteResult.ALREADY_ADDED, favorites.AddNewFavorite("Other", "127.0.0.1", "6002"));
            Assert.Equal(AddNewFavoriteResult.OK, favorites.AddNewFavorite("Line 1", "127.0.0.1", "6003"));
            Assert.Equal(AddNewFavoriteResult.OK, favorites.AddNewFavorite("Loopback", "::1", "6002"));

            TestSetup.Restart();
            // The IPv6 host is shown without brackets, so its entry reads "::1:6002".
            Assert.Equal(new[] { "Line 1@127.0.0.1:6002", "Line 1@127.0.0.1:6003", "Loopback@::1:6002" }, Stored());
        }

        [Fact]
        public void ReplaceSwapsTheFavouriteAndValidatesTheNewOne()
        {
            var favorites = AirFavoritesManager.Instance;
            favorites.AddNewFavorite("Line 1", "panel.local", "6002");
            favorites.AddNewFavorite("Line 2", "127.0.0.1", "6002");
            var old = (AirApplication)favorites.GetSnapshot()[0];

            // The new entry is validated before any swap: port 0 and "bad host" are refused, and
            // the list is left as it was.
            Assert.Equal(AddNewFavoriteResult.INVALID_PORT, favorites.Replace(old, new AirApplication("X", "panel.local", 0)));
            Assert.Equal(AddNewFavoriteResult.INVALID_IPADDRESS, favorites.Replace(old, new AirApplication("X", "bad host", 6002)));
            // This new object has the same fields as the stored first favourite, yet the list
            // below is unchanged although OK comes back, so a copy does not stand in for the
            // stored instance.
            Assert.Equal(AddNewFavoriteResult.OK, favorites.Replace(new AirApplication("Line 1", "panel.local", 6002), new AirApplication("X", "x.local", 1)));
            Assert.Equal(new[] { "Line 1@panel.local:6002", "Line 2@127.0.0.1:6002" }, Stored());

            // Passing the stored instance puts the new favourite in the same, first, position.
            Assert.Equal(AddNewFavoriteResult.OK, favorites.Replace(old, new AirApplication("Hall", "hall.local", 6010)));
            TestSetup.Restart();
            Assert.Equal(new[] { "Hall@hall.local:6010", "Line 2@127.0.0.1:6002" }, Stored());
        }

        [Fact]
        public void RemovedFavouriteStaysRemovedAfterRestart()
        {
            var favorites = AirFavoritesManager.Instance;
            favorites.AddNewFavorite("Line 1", "panel.local", "6002");
            favorites.AddNewFavorite("Line 2", "127.0.0.1", "6002");
            Assert.True(File.Exists(FavoriteFile));
            favorites.RemoveFromFavorites(favorites.GetSnapshot()[0]);
            Assert.Equal(new[] { "Line 2@127.0.0.1:6002" }, Stored());
            TestSetup.Restart();
            Assert.Equal(new[] { "Line 2@127.0.0.1:6002" }, Stored());
        }

        /// <summary>
        /// With haveFavourite set, a favourite is stored and reloaded first, and the older JSON
        /// must then be ignored. Without it, both JSON entries are taken over in order.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JsonFavouritesAreTakenOverOnlyWhenNoneAreStored(bool haveFavourite)
        {
            if (haveFavourite)
            {
                AirFavoritesManager.Instance.AddNewFavorite("Kept", "kept.local", "6002");
                TestSetup.Restart();
            }
            // The name holds <, & and quotes, written as \" inside the JSON. The expected result
            // shows they arrive as plain characters.
            string json = "[{\"name\":\"Line <1> & \\\"A\\\"\",\"address\":\"panel.local\",\"port\":6002},"
                + "{\"name\":\"Line 2\",\"address\":\"127.0.0.1\",\"port\":6003}]";
            TestSetup.WriteOlderFavourites(json);

            AirFavoritesManager.Instance.CheckSp2Favoritedata(Application.Context);
            Assert.Equal(haveFavourite ? new[] { "Kept@kept.local:6002" }
                : new[] { "Line <1> & \"A\"@panel.local:6002", "Line 2@127.0.0.1:6003" }, Stored());
        }

        [Theory]
        [InlineData("TouchFeedback", true)]
        [InlineData("ShowDiagnosis", false)]
        [InlineData("BeepWhenTouch", false)]
        [InlineData("WakeLock", false)]
        [InlineData("ViewOnlyEnabled", false)]
        [InlineData("ZoomController", false)]
        [InlineData("AgreePrivacy", false)]
        public void PreferenceStartsAtItsDefaultAndLastsAcrossRestart(string name, bool byDefault)
        {
            // All public bool properties are gathered so the test can flip one and check that the
            // rest keep their defaults.
            PropertyInfo[] all = typeof(AirPreferenceManager).GetProperties().Where(p => p.PropertyType == typeof(bool)).ToArray();
            PropertyInfo changed = all.Single(p => p.Name == name);
            Assert.Equal(byDefault, changed.GetValue(AirPreferenceManager.Instance));
            changed.SetValue(AirPreferenceManager.Instance, !byDefault);
            Assert.True(File.Exists(Path.Combine(Application.Context.FilesDir.AbsolutePath, "prefs.bin")));

            TestSetup.Restart();
            Assert.Equal(!byDefault, changed.GetValue(AirPreferenceManager.Instance));
            // Only TouchFeedback defaults to true here. A new bool property with another default
            // would make this check fail until the expected value is updated.
            Assert.All(all.Where(p => p != changed),
                p => Assert.Equal(p.Name == "TouchFeedback", p.GetValue(AirPreferenceManager.Instance)));
        }

        /// <summary>
        /// Files that don't hold the expected data give empty favourites and default preferences,
        /// and a later add still succeeds.
        /// </summary>
        [Fact]
        public void UnreadableFilesGiveEmptyFavouritesAndDefaultPreferences()
        {
            string files = Application.Context.FilesDir.AbsolutePath;
            File.WriteAllText(Path.Combine(files, "favorite.bin"), "not a list");
            File.WriteAllText(Path.Combine(files, "prefs.bin"), "not a dictionary");

            Assert.Empty(Stored());
            Assert.True(AirPreferenceManager.Instance.TouchFeedback);
            Assert.False(AirPreferenceManager.Instance.AgreePrivacy);
            Assert.Equal(AddNewFavoriteResult.OK, AirFavoritesManager.Instance.AddNewFavorite("Line 1", "panel.local", "6002"));
        }
    }
}
