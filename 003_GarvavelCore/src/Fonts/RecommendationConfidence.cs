/*
 * Four confidence levels, with underlying values from None (0) to High (3).
 */
namespace Garvavel.Core.Fonts
{
    public enum RecommendationConfidence
    {
        None,
        Low,
        Medium,
        High,
    }
}
