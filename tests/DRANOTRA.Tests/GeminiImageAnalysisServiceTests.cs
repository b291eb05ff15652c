/*
 * Checks the order in which GeminiImageAnalysisService refuses input. A blank or whitespace key is
 * refused with an InvalidOperationException before the image path is looked at. Once a key is
 * given, a missing file gives FileNotFoundException. With a key and an existing file, the licence
 * check stops both AnalyzeAsync and DescribeImagesAsync.
 */
using DRANOTRA.Core.AI;

namespace DRANOTRA.Tests;

public class GeminiImageAnalysisServiceTests
{
    private readonly GeminiImageAnalysisService _service = new();

    [Fact]
    public async Task BlankKeyAndMissingImageAreRefusedFirst()
    {
        var missing = Path.Combine(TestEnvironment.Root, "missing.jpg");

        var noKey = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AnalyzeAsync(missing, " "));
        Assert.Equal("CORE_GeminiSemChave", noKey.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DescribeImagesAsync(new[] { missing }, ""));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _service.AnalyzeAsync(missing, "key"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _service.DescribeImagesAsync(new[] { missing }, "key"));
        // With a key, an empty path list returns an empty result instead of throwing.
        Assert.Empty(await _service.DescribeImagesAsync(Array.Empty<string>(), "key"));
    }

    [Fact]
    public async Task WithKeyTheLicenceCheckStopsTheRequest()
    {
        var image = Path.Combine(TestEnvironment.NewFolder(), "ref.png");
        // The file only has to exist for the file check to pass, so three arbitrary bytes are
        // enough.
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });

        var analyze = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AnalyzeAsync(image, "key"));
        var describe = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DescribeImagesAsync(new[] { image }, "key", true));

        Assert.Equal("CORE_LicencaNaoConfirmada", analyze.Message);
        Assert.Equal("CORE_LicencaNaoConfirmada", describe.Message);
    }
}
