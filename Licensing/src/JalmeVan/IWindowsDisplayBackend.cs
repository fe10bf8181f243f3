namespace JalmeVan;

/// <summary>
/// The mode type is generic, so each backend supplies its own representation.
/// </summary>
internal interface IWindowsDisplayBackend<T>
{
    int Test(T mode);
    int Change(T mode, bool persist);
    bool Matches(T mode);
}
