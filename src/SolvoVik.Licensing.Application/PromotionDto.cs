/*
 * Carries the name, image, destination link and alt text of a promotion.
 */
namespace SolvoVik.Licensing.Application;

public sealed class PromotionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string ImageUrl { get; set; } = null!;
    public string DestinationUrl { get; set; } = null!;
    public string AltText { get; set; } = string.Empty;
}
