/*
 * Contract for storing entries of type T under a key, and for reading one entry back as any type
 * TEntity.
 */
namespace T4MVCGen.Core.Persistence
{
    public interface IJsonRepository<T, TKey>
    {
        TEntity Single<TEntity>(TKey key);

        void Save(T entity, TKey key);
    }
}
