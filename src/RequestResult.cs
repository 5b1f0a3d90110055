/*
 * Carries a request's RId, its outcome type, a resource path as segments, and a TTT value.
 */
namespace V.DB
{
    public class RequestResult
    {
        public long RId { get; set; }
        public RequestResultTypes Result { get; set; }
        public string[] ResourceURI { get; set; }
        public double TTT { get; set; }
    }
}
