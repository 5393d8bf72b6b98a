/*
 * Enumerates the four HTTP methods: GET, POST, PUT and DELETE.
 */
namespace QuaraVan
{
    public enum HttpMethodType
    {
        Get,
        Post,
        Put,
        Delete
    }
}
