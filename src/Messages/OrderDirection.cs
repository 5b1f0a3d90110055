/*
 * Sort direction, ascending 0 or descending 1, stored as an int.
 */
using V.DB;
using V.DB.Payload;

namespace V.DB.Messages
{
    public enum OrderDirection : int
    {
        Asc = 0,
        Desc = 1
    }
}
