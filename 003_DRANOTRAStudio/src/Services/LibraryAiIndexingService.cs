/*
 * Indexes library assets that still lack AI tags by loading the pending ones, splitting them into
 * fixed-size batches and sending each batch's thumbnail paths to the image analysis service. It
 * then saves each asset's tag list. A static flag blocks a second run while one is active.
 * Progress text goes to the callback, a static event and a static property. A quota error ends the
 * run, while any other batch error is reported and that batch is skipped.
 */
using DRANOTRA.Core.AI;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.Models;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio.Services;

/// <summary>
/// Varre os ativos pendentes de indexação por IA, envia as miniaturas ao Gemini em lotes
/// conservadores e grava as tags descritivas no banco de dados.
/// </summary>
public class LibraryAiIndexingService
{
    /// <summary>
    /// Assets per analysis request; for example, 32 pending assets give batches of 15, 15 and 2.
    /// </summary>
    private const int BatchSize = 15;

    private readonly IImageAnalysisService _analysisService;
    private readonly IAssetRepository _assetRepository;

    /// <summary>
    /// Static, so shared by every instance; RunAsync sets it and its finally block clears it even
    /// if the run throws.
    /// </summary>
    public static bool IsRunning { get; private set; }

    /// <summary>
    /// Holds the last text passed to Report and stays set after the run ends.
    /// </summary>
    public static string? LastProgressMessage { get; private set; }

    public static event Action<string>? ProgressChanged;

    public LibraryAiIndexingService(IImageAnalysisService analysisService, IAssetRepository assetRepository)
    {
        _analysisService = analysisService;
        _assetRepository = assetRepository;
    }

    /// <summary>Indexa todos os ativos sem tags; progresso chega pelo callback e pelo evento estático.</summary>
    public async Task RunAsync(string apiKey, bool isPaidTier, Action<string> onProgress)
    {
        // A call during an active run only reports this and returns, leaving IsRunning untouched.
        if (IsRunning)
        {
            onProgress(LocalizationManager.Get("IDX_JaEmAndamento"));
            return;
        }

        IsRunning = true;
        try
        {
            await RunCoreAsync(apiKey, isPaidTier, onProgress);
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async Task RunCoreAsync(string apiKey, bool isPaidTier, Action<string> onProgress)
    {
        void Report(string message)
        {
            LastProgressMessage = message;
            onProgress(message);
            ProgressChanged?.Invoke(message);
        }

        List<Asset> pending = await _assetRepository.GetAssetsPendingAiIndexAsync();
        if (pending.Count == 0)
        {
            Report(LocalizationManager.Get("IDX_NenhumPendente"));
            return;
        }

        // Pairs each asset with its position and groups by position divided by BatchSize, keeping
        // order: indices 0 to 14 form the first batch, 15 to 29 the second.
        List<List<Asset>> batches = pending.Select((asset, index) => (asset, index))
            .GroupBy(x => x.index / BatchSize)
            .Select(g => g.Select(x => x.asset).ToList())
            .ToList();

        int processed = 0;
        // One second on the paid tier, five on the free one; no pause follows the last batch.
        TimeSpan interBatchDelay = isPaidTier ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5);
        AppLogService.Info(LocalizationManager.Get("LOGCAT_IndiceIA"),
            string.Format(LocalizationManager.Get("IDX_LogIniciadaFormat"), pending.Count, batches.Count,
                LocalizationManager.Get(isPaidTier ? "IDX_CotaPaga" : "IDX_CotaGratuita")));

        for (int b = 0; b < batches.Count; b++)
        {
            List<Asset> batch = batches[b];
            Report(string.Format(LocalizationManager.Get("IDX_IndexandoFormat"), b + 1, batches.Count, processed, pending.Count));

            try
            {
                List<string> thumbnails = batch.Select(a => a.Metadata.ThumbnailPath).ToList();
                List<List<string>> tagsPerAsset =
                    await _analysisService.DescribeImagesAsync(thumbnails, apiKey, isPaidTier);

                // Tags are matched to assets by index, in thumbnail order.
                for (int i = 0; i < batch.Count; i++)
                {
                    await _assetRepository.SaveAiTagsAsync(batch[i].Library, batch[i].InternalKey, tagsPerAsset[i]);
                }

                // Only completed batches count; a batch that throws partway adds nothing here,
                // even if some of its tags were already saved.
                processed += batch.Count;
            }
            catch (GeminiQuotaExhaustedException ex)
            {
                AppLogService.Error(LocalizationManager.Get("LOGCAT_IndiceIA"),
                    string.Format(LocalizationManager.Get("IDX_LogCotaEsgotadaFormat"), b + 1, batches.Count), ex);
                Report(string.Format(LocalizationManager.Get("IDX_CotaEsgotadaFormat"), processed, pending.Count));
                // Returning here skips the completion log and message.
                return;
            }
            catch (Exception ex)
            {
                AppLogService.Error(LocalizationManager.Get("LOGCAT_IndiceIA"),
                    string.Format(LocalizationManager.Get("IDX_LogFalhaLoteFormat"), b + 1, batches.Count), ex);
                Report(string.Format(LocalizationManager.Get("IDX_ErroLoteFormat"), b + 1, ex.Message));
            }

            if (b < batches.Count - 1)
            {
                await Task.Delay(interBatchDelay);
            }
        }

        AppLogService.Info(LocalizationManager.Get("LOGCAT_IndiceIA"),
            string.Format(LocalizationManager.Get("IDX_LogConcluidaFormat"), processed, pending.Count));
        Report(string.Format(LocalizationManager.Get("IDX_ConcluidaFormat"), processed, pending.Count));
    }
}
