namespace TortaRia.ModelQuery.ResponseModels;

/// <summary>
/// Asset generation states, sent by name.
/// </summary>
public enum AssetGenerationCheckStatus
{
    Pending,
    InProgress,
    Complete,
    Failed
}
