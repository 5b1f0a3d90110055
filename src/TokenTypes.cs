namespace V.DB
{

    // Represents the operation which generated the token:
    // Full snapshot,
    // Diff 
    // Delete (null Value)
    public enum TokenTypes : byte
    {
        None = 0,       //| HTTP METHODS: |  regular message
        Snapshot = 1,   //|      GET      | | response
        Update = 2,     //| PUT || PATCH | | message
        Delete = 3,      //|    DELETE     | |
    }
}
