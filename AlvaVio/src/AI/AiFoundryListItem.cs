/*
 * Init-only id and name pair; both default to an empty string rather than null.
 */
namespace AlvaVio.Ai;

public sealed class AiFoundryListItem
{
   public string Id { get; init; } = string.Empty;

   public string Name { get; init; } = string.Empty;
}
