namespace AllaLix
{
    /// <summary>
    /// Wraps the room list so it is serialized as an object, {"rooms": [...]}, since the JSON
    /// answer must be an object holding the enumerable.
    /// </summary>
    class RoomsWrapper<T>
    {
        public T rooms;

        public RoomsWrapper(T rooms)
        {
            this.rooms = rooms;
        }
    }
}
