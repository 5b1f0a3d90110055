/*
 * Carries one row of a multi-part response, numbered by CurrentRow out of RowCount and tied to its
 * request by ClientId and ResponseId.
 */
using System;

namespace V.DB.DataRequests
{
    public struct DataResponsePart<T>
    {
        public int ResponseId { get; set; }
        public string ClientId { get; set; }

        public int RowCount { get; set; }

        public int CurrentRow { get; set; }
        public DateTime CreateTime { get; set; }
        public T Row { get; set; }
    }
}
