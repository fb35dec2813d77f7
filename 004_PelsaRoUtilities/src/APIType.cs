namespace PelsaRo.Utilities
{
    /// <summary>
    /// Names which kind of call to make. The order of the members sets their integer values.
    /// </summary>
    public enum APIType
    {
        PostJSONPostAsJsonAsync,
        GetAsync,
        GetAsync2,
        GetAsync3,
        PostData,
        GetWithParameter,
        GetData,
        NotifyCount,
        // The names callers use for the same kinds of request.
        POST = PostData,
        APIPOST = PostData,
        GET = GetWithParameter,
        Get = GetData,
        APIGET = GetData,
        Read = NotifyCount
    }
}
