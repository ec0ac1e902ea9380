/*
 * Empty class with only a parameterless constructor and no state.
 */
using Dapper;

namespace StraightShot.Models
{
    class SelreTixDBTables
    {
        public SelreTixDBTables()
        {            
        }
    }
}
