/*
 * Plain shapes for saved-model API responses, filled by System.Text.Json by property name;
 * SavedModel carries each model's identifiers and download URL.
 */
namespace TortaRia.SavedModels.ResponseModels;

public class GetAllSavedModelIds
{
    public List<long> Id { get; set; } = new();
}

public class GetSavedModelsPage
{
    public List<SavedModel>? SavedModels { get; set; }
}

public class SavedModel
{
    public long Id { get; set; }
    public long ModelId { get; set; }
    public string? VersionSha { get; set; }
    public string? Identifier { get; set; }
    public string? DownloadUrl { get; set; }
}
