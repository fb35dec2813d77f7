/*
 * Eight named request kinds with no explicit values, so they number 0 to 7.
 */
namespace PelsaRo.Utilities
{
    public enum APIType
    {
        PostJSONPostAsJsonAsync,
        GetAsync,
        GetAsync2,
        GetAsync3,
        PostData,
        GetWithParameter,
        GetData,
        NotifyCount
    }
}
