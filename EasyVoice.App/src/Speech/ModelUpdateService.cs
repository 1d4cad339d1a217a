using EasyVoice.Core.Models;

namespace EasyVoice.App.Speech;

/// <summary>
/// Фасад автообновления моделей поверх Core-компонентов:
/// проверить актуальность (<see cref="ModelUpdateChecker"/>), при необходимости скачать
/// (<see cref="ModelDownloader"/>), записать состояние
/// (<see cref="ModelStateStore"/>). Ничего связанного с распознаванием — только модели.
/// </summary>
public sealed class ModelUpdateService
{
    private readonly string _modelsDir;

    public ModelUpdateService(string modelsDir)
    {
        _modelsDir = modelsDir;
    }

    /// <summary>Есть ли уже установленная модель в состоянии.</summary>
    public bool HasAnyInstalled() => ModelStateStore.Load(_modelsDir).Count > 0;

    /// <summary>Проверить все каталожные модели: вернуть те, для которых доступно обновление.</summary>
    public async Task<IReadOnlyList<ModelSpec>> FindUpdatesAsync(CancellationToken ct)
    {
        // Only models that already have a saved state entry are checked; those never installed are
        // skipped.
        var state = ModelStateStore.Load(_modelsDir);
        var checker = new ModelUpdateChecker(null);
        var updates = new List<ModelSpec>();

        foreach (ModelSpec spec in ModelCatalog.All)
        {
            // The state is keyed by engine, so one installed model per engine is tracked.
            if (!state.TryGetValue(spec.Engine, out var info) || info is null) continue;
            UpdateStatus status = await checker.CheckAsync(spec, info, ct).ConfigureAwait(false);
            if (status == UpdateStatus.UpdateAvailable) updates.Add(spec);
        }
        return updates;
    }

    /// <summary>Скачать модель и записать состояние.</summary>
    public async Task<ModelDownloadResult> DownloadAsync(ModelSpec spec, CancellationToken ct)
    {
        // The progress reporter is null here: background downloads report nothing.
        var downloader = new ModelDownloader(null);
        ModelDownloadResult result = await downloader.DownloadAsync(spec, _modelsDir, null, ct).ConfigureAwait(false);

        Record(spec, result);

        return result;
    }

    /// <summary>Записать результат установки модели в персистентное состояние.</summary>
    public void Record(ModelSpec spec, ModelDownloadResult result)
    {
        // Load-modify-save without a lock; a concurrent record from the background update and the
        // dialog can overwrite the other.
        var state = ModelStateStore.Load(_modelsDir);
        // Replaces any earlier entry for the same engine, keeping the ETag, Last-Modified and size
        // for the next update check.
        state[spec.Engine] = new InstalledModelInfo(spec.Engine, result.Version, result.Path, spec.Url,
            result.ETag, result.LastModified, result.Size, result.DownloadedUtc);
        ModelStateStore.Save(_modelsDir, state);
    }
}
