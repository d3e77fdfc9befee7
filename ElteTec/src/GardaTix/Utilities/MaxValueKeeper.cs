/*
 * Declares only a nested generic interface for keepers of the largest values.
 */
namespace GardaTix.Utilities
{
    public class MaxValueKeeper
    {
        public interface IMaxKeeper<T>
        {
            T[] GetArray();
            T GetSmallestAmongBiggest();
            void Add(T value);
        }
    }
}
