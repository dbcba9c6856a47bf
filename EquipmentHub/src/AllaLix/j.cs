namespace AllaLix
{
    /// <summary>
    /// Wraps the room list so it is serialized as an object, {"rooms": [...]}, since the JSON
    /// answer must be an object holding the enumerable.
    /// </summary>
    class j<T>
    {
        public T rooms;

        public j(T rooms)
        {
            this.rooms = rooms;
        }
    }
}
