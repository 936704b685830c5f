using System.IO;
using System.IO.Compression;
using TelreTor;
using Xunit;

namespace Tests
{
    public class TelreTorTests
    {
        // The service's own version before it has read ZalraRia.exe's is 1.31.
        [Theory]
        [InlineData("1.40\r\n", true)]
        [InlineData("1.31\r\n", false)]
        [InlineData("1.2", false)]
        [InlineData(null, false)]
        public void NewVersionAvailableComparesTheWebVersion(string versionFile, bool expected)
        {
            using (var server = new HttpFolder())
            {
                // With no file the server answers 404, and NewVersionAvailable must then return
                // false.
                if (versionFile != null)
                    File.WriteAllText(Path.Combine(server.Folder, "connectversion.txt"), versionFile);
                // The test points zalraRiaVersionUrl at the local server.
                var service = new TelreTorService { zalraRiaVersionUrl = server.Url + "connectversion.txt" };

                Assert.Equal(expected, service.NewVersionAvailable());
            }
        }

        [Fact]
        public void DownloadUpdatesLeavesTheFilesWhereUpdateServiceCopiesFrom()
        {
            using (var server = new HttpFolder())
            {
                var content = Path.Combine(server.Folder, "content");
                Directory.CreateDirectory(content);
                File.WriteAllText(Path.Combine(content, "ZalraRia.exe.config"), "<configuration />");
                ZipFile.CreateFromDirectory(content, Path.Combine(server.Folder, "update.zip"));
                // zalraRiaZipFileUrl is the folder URL. zalraRiaZipFilename is appended to it.
                var service = new TelreTorService { zalraRiaZipFileUrl = server.Url, zalraRiaZipFilename = "update.zip" };

                service.DownloadUpdates();

                // downloadDirectory holds the extracted archive.
                Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(service.downloadDirectory, "ZalraRia.exe.config")));
                Directory.Delete(service.downloadDirectory, true);
                // The downloaded zip lies beside that directory: its path is downloadDirectory
                // with "ZalraRia.tmp" replaced by "update.zip".
                File.Delete(service.downloadDirectory.Replace("ZalraRia.tmp", "update.zip"));
            }
        }
    }
}
