namespace SolvoVik.Licensing.Domain;

/// <summary>
/// Unversioned MongoDB document representing a Unique Truth entity.
/// </summary>
public abstract class Document
{
    /// <summary>Mongo identifier for all item types. </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>User (if null defaults to apiKeyName) id when item type is created. </summary>
    public string? CreatedBy { get; set; }

    /// <summary>UTC time when item type is created. </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>User (if null defaults to apiKeyName) id when item type is updated. </summary>
    public string? UpdatedBy { get; set; }

    /// <summary>UTC time when item type is updated. </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>User (if null defaults to apiKeyName) id when item type is deleted. </summary>
    public string? DeletedBy { get; set; }

    /// <summary>UTC time when item type is deleted. </summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>Helper property denoting soft delete status after its been set.</summary>
    public bool IsDeleted => DeletedAt.HasValue;
}
