/*
 * Tests the bundled OfflineLibrary and CourseContentUpdater. The updater fetches a release from
 * the content host configured by StubServer. A release that passes is seen by the next OpenLibrary
 * call, and one with a file that fails its hash check is refused.
 */
using System.Text;
using QualeRen.Api.Stub;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class OfflineContentTests
{
    [Fact]
    public async Task TheBundledLibraryServesItsCatalogsAndLessons()
    {
        var library = new OfflineLibrary();
        Assert.True(library.Available);
        Assert.Equal(["animal_cell", "derivative_curve"], library.Models("en").Select(m => m.Id));
        Assert.Equal("动物细胞", library.Models("zh").First().Title);
        // A locale without bundled content falls back to en.
        Assert.Equal("en", library.ResolveBundledLocale("es"));

        var lesson = library.LessonUri("derivative_curve", "zh");
        // Lesson addresses use a host under the .invalid domain, which never resolves on the
        // network, and IsLessonNavigation recognizes them.
        Assert.Equal("https://offline.qualeren.invalid/zh/vis/derivative_curve", lesson.AbsoluteUri);
        Assert.True(library.IsLessonNavigation(lesson.AbsoluteUri));
        var page = await library.ReadAsync(lesson.AbsoluteUri, "GET");
        Assert.Equal(("text/html", true), (page!.Type, page.Page));
        Assert.Contains("导数", Encoding.UTF8.GetString(page.Bytes));
        // A POST read returns null, and a model outside the bundle makes LessonUri throw
        // ArgumentException.
        Assert.Null(await library.ReadAsync(lesson.AbsoluteUri, "POST"));
        Assert.Throws<ArgumentException>(() => library.LessonUri("lever_gears", "en"));

        var services = await AppServices.CreateAsync();
        Assert.True(services.Catalog.HasBundledLesson(services.Catalog.BundledModels[0]));
    }

    [Fact]
    public async Task AnUpdateFromTheContentHostIsInstalledAndOpenedNextTime()
    {
        // Each updater gets a fresh temporary folder, so content installed by other tests cannot
        // leak in.
        var updater = new CourseContentUpdater(Directory.CreateTempSubdirectory("content").FullName);
        var bundled = updater.OpenLibrary();
        await updater.RefreshAsync(bundled);
        // RefreshAsync reports its outcome through UpdateReady and LastError, and the installed
        // revision is seen through a second OpenLibrary call.
        Assert.Equal((true, null), (updater.UpdateReady, updater.LastError));

        var updated = updater.OpenLibrary();
        Assert.NotEqual(bundled.Revision, updated.Revision);
        var page = await updated.ReadAsync(updated.LessonUri("animal_cell", "en").AbsoluteUri, "GET");
        Assert.Contains("Revised", Encoding.UTF8.GetString(page!.Bytes));
        // The zh page of the updated library stays byte-identical to the bundled one, while the en
        // page carries the revision.
        var unchanged = await updated.ReadAsync(updated.LessonUri("animal_cell", "zh").AbsoluteUri, "GET");
        Assert.Equal((await bundled.ReadAsync(bundled.LessonUri("animal_cell", "zh").AbsoluteUri, "GET"))!.Bytes, unchanged!.Bytes);
    }

    [Fact]
    public async Task AFileThatDoesNotMatchItsHashIsRefusedAndTheLibraryStays()
    {
        ContentRelease release;
        // The shared store is read and changed under its own lock, as StubServer.Code also does.
        lock (StubServer.Store) release = StubServer.Store.Content!;
        var changed = release.Files.Single(file => Encoding.UTF8.GetString(file.Value).Contains("Revised"));
        var tampered = (byte[])changed.Value.Clone();
        // Flipping the lowest bit of the third-last byte keeps the file's length but breaks its
        // hash.
        tampered[^3] ^= 1;
        lock (StubServer.Store) release.Files[changed.Key] = tampered;
        try
        {
            var updater = new CourseContentUpdater(Directory.CreateTempSubdirectory("content").FullName);
            var bundled = updater.OpenLibrary();
            await updater.RefreshAsync(bundled);
            Assert.False(updater.UpdateReady);
            Assert.Contains("integrity", updater.LastError);
            Assert.Equal(bundled.Revision, updater.OpenLibrary().Revision);
        }
        finally
        {
            // Restoring the original bytes in finally leaves an intact release for later tests,
            // which run one at a time because parallelization is disabled for the assembly.
            lock (StubServer.Store) release.Files[changed.Key] = changed.Value;
        }
    }
}
