namespace Zaltavex.GarviTra.Interfaces
{
    /// <summary>
    /// Only reference types are allowed, so Dequeue can return null.
    /// </summary>
    public interface IQueue<T> where T : class
    {
        bool IsEmpty { get; }

        int Count { get; }

        /// <summary>
        /// Queue an item for processing
        /// </summary>
        void Enqueue(T item);

        T Dequeue();

        void Clear();
    }
}
