/*
 * Carries a request's client id, creation time and typed parameters as a value type.
 */
using System;

namespace V.DB.DataRequests
{
    public struct DataRequest<T>
    {
        public string ClientId { get; set; }
        public DateTime CreateTime { get; set; }
        public T Parameters { get; set; }
    }
}
