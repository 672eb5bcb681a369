namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// The database errors a caller can act on: retry when busy, report a broken or full database,
    /// or treat a constraint violation as a conflict.
    /// </summary>
    public enum SqlDatabaseExceptionType
    {
        Other,
        Busy,
        ConstraintViolation,
        Corrupt,
        DiskFull,
        ReadOnly,
        CannotOpen
    }
}
