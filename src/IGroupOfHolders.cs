/// <summary>
/// Group that accepts and drops holder members; AddMember reports success as a bool.
/// </summary>
public interface IGroupOfHolders<THolder> {
        bool AddMember(THolder newMember);
        void RemoveMember(THolder member);
    }
