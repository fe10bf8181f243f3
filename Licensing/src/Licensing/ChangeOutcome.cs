namespace Licensing
{
    /// <summary>
    /// Has no members; it carries no data beyond its type.
    /// </summary>
    internal sealed class ChangeOutcome { }
}
