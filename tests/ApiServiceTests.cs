/*
 * Drives the API client against a local bike server that is started fresh for each test and
 * stopped on dispose. The tests cover linking by passcode, fetching the bike, and listing what
 * changed since a baseline. The second test edits the server's data file on disk between queries
 * to produce those changes.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace WelteRa.Tests
{
    public class ApiServiceTests : System.IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly ApiService api = new ApiService();

        public ApiServiceTests() { host.StartServer(); }
        public void Dispose() => host.Dispose();

        [Fact]
        public async Task APasscodeLinksOnceAndAWrongOneIsRefused()
        {
            string passcode = host.Passcode;

            // A wrong passcode makes GetAccessToken return null rather than throw, and leaves the
            // client without auth.
            Assert.Null(await api.GetAccessToken("00000000"));
            Assert.True(api.IsMissingAuth());

            Assert.Equal("Ardent Trailhawk 29 2026", await api.GetAccessToken(passcode));
            Assert.Equal("bk-2041", api.RecordId);
            Assert.False(api.IsTokenExpired());

            // a used passcode is refused, and the link it made stays
            Assert.Null(await api.GetAccessToken(passcode));
            Assert.Equal("bk-2041", api.RecordId);
        }

        [Fact]
        public async Task SyncUpdateListsWhatChangedSinceTheBaselineThatOnlySyncInitMoves()
        {
            // Before any link there is no token, so QueryBike returns null.
            Assert.Null(await api.QueryBike());
            await api.GetAccessToken(host.Passcode);

            Bike bike = await api.QueryBike();
            Assert.Equal(16, bike.points.GetLength(0));
            Assert.Equal(new[] { "S", "M", "L" }, bike.geometry.name);
            BikeChanges none = await api.QueryChanges();
            Assert.Empty(none.points);
            Assert.Empty(none.geometry);

            // Makes two edits: the M reach goes from 455 to 460, and a point's x goes from -210 to
            // -212.5. They come back below as syn_reach and syn_p3_x.
            File.WriteAllText(host.ServerData, File.ReadAllText(host.ServerData)
                .Replace("\"reach\": [430, 455, 480]", "\"reach\": [430, 460, 480]").Replace("[-210, 160.5]", "[-212.5, 160.5]"));
            // keepBaseline: true reads the new data without moving the baseline, so QueryChanges
            // still sees both edits.
            Assert.Equal(460, (await api.QueryBike(keepBaseline: true)).geometry.reach[1]);

            BikeChanges changes = await api.QueryChanges();
            Assert.Equal("syn_p3_x", changes.points.Single().key);
            Assert.Equal(-212.5f, changes.points.Single().value);
            Assert.Equal("syn_reach", changes.geometry.Single().key);
            Assert.Equal(new[] { 430f, 460f, 480f }, changes.geometry.Single().values);
            // The same edit is no longer listed, so the previous QueryChanges moved the baseline.
            Assert.Empty((await api.QueryChanges()).geometry);
        }
    }
}
