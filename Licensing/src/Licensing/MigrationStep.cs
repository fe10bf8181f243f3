/*
 * Pairs a schema number with before and after outcomes and an applied flag.
 */
namespace Licensing
{
    internal sealed record MigrationStep(int Schema, ChangeOutcome Before, ChangeOutcome After, bool Applied);
}
