/*
 * Holds a single public constant URL string, WindowsRecommendUrl.
 */
namespace FenvoLia.Core;

public static class GrowthLinks
{
    public const string WindowsRecommendUrl = "https://desk-pet.example/go/win";
}
