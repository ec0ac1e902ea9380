/*
 * Repository deriving from RepositoryBase; it defines only an empty constructor.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SelreTix.Data.Models;
using StraightShot.Services;

namespace SelreTix.Data.Repositories
{
    public class SharedEventRepository : RepositoryBase
    {
        public SharedEventRepository()
        {

        }
    }
}
