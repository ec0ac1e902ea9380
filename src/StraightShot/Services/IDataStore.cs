/*
 * Generic asynchronous contract for storing items of type T by string id. Add, update and delete
 * report success as a bool, and listing takes an optional refresh flag that defaults to false.
 */
using StraightShot.Models;
using StraightShot.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

using MySqlConnector;

using Dapper;


using SelreTix.Data;
using SelreTix.Data.Models;

using ParticipantsInfo = SelreTix.Data.Models.Participant;


namespace StraightShot.Services

{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(string id);
        Task<T> GetItemAsync(string id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
    }


}
