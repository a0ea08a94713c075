/*
 * Pairs a mod category name with an item count for display.
 */
namespace DormeTec.Models;

public sealed class ModCategoryViewModel
{
    public required string Name { get; init; }

    public required int Count { get; init; }
}
