namespace Microsoft.Data.Sqlite;

/// <summary>
/// Loads the vec0 vector extension into a SQLite connection.
/// </summary>
public static class SqliteVectorExtensions
{
    public static void LoadVector(this SqliteConnection connection)
    {
        // A null entry point lets SQLite derive the init function name from the library file name.
        connection.LoadExtension("vec0", null);
    }
}
