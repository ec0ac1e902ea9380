/*
 * Gives each repository one way to obtain its SQLite connection, through DBStuff.GetConnection.
 */
using System.Security.Cryptography;

namespace SelreTix.Data.Repositories
{
    using Microsoft.Data.Sqlite;
    using StraightShot.Services;

    public abstract class RepositoryBase
    {
        protected SqliteConnection CreateConnection()
            => DBStuff.GetConnection();
    }
}
