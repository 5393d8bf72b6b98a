/*
 * Interface declaring a single parameterless Init method for implementers to provide.
 */
namespace QuaraVan.Attributes
{
    public interface IInitializableMember
    {
        void Init();
    }
}
